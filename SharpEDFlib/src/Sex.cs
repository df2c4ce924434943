namespace SharpEDFlib
{
    /// <summary>
    /// Specifies the sex of the patient.
    /// </summary>
    public enum Sex
    {
        /// <summary>
        /// Patient is female.
        /// </summary>
        Female,

        /// <summary>
        /// Patient is male.
        /// </summary>
        Male
    }
}
