namespace SharpEDFlib
{
    /// <summary>
    /// Specifies the file's type.
    /// </summary>
    public enum EDFileType
    {
        /// <summary>
        /// Specifies that the file type is unknown or invalid.
        /// </summary>
        Unknown = -1,

        /// <summary>
        /// Specifies that the file is a EDF.
        /// </summary>
        EDF = 0,

        /// <summary>
        /// Specifies that the file is a EDF+.
        /// </summary>
        EDFPlus = 1,

        /// <summary>
        /// Specifies that the file is a BDF.
        /// </summary>
        BDF = 2,

        /// <summary>
        /// Specifies that the file is a BDF+.
        /// </summary>
        BDFPlus = 3
    }
}
