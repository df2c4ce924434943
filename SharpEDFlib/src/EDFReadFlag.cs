namespace SharpEDFlib
{
    /// <summary>
    /// Specifies whether to read the annotations or not from a file.
    /// </summary>
    /// <remarks>
    /// This is only applicable to <see cref="EDFileType.EDFPlus"/> and <see cref="EDFileType.BDFPlus"/> files, all other files ignore and return an empty enumeration for the annotations.
    /// </remarks>
    public enum EDFReadFlag
    {
        /// <summary>
        /// Specifies not to read the annotations from the file.
        /// </summary>
        DoNotReadAnnotations = 0,

        /// <summary>
        /// Specifies to read the annotations from the file.
        /// </summary>
        ReadAnnotations = 1,

        /// <summary>
        /// Specifies to read all the annotations from the file.
        /// </summary>
        /// <remarks>
        /// Most EDF+ and BDF+ files have few indexes for the annotations per datarecord. 
        /// By default, <see cref="EDFReader"/> only reads the first annotation signal in a datarecord and leaves 
        /// the rest. So, to get all the annotations in a datarecord other signals must be read as it would imply in 
        /// <see cref="EDFReadFlag.ReadAnnotations"/>. This would be slow compared to <see cref="EDFReadFlag.ReadAnnotations"/> because 
        /// to get all the annotations in a datarecord all the signals must be read and iterated (this means to get 
        /// all the annotations in the file, the entire file will have to be read). However, using <see cref="EDFReadFlag.ReadAllAnnotations"/>
        /// instead, one can read all the annotations in a datarecord without losing performance because the first 
        /// annotation signal hasn't been read yet in the datarecord. So by the time next datarecord is being read the annotations that 
        /// were left and not kept will get discarded.
        /// </remarks>
        ReadAllAnnotations = 2
    }
}
