namespace SharpEDFlib
{
    /// <summary>
    /// Specifies the position of the annotation (see TAL) signal within a datarecord.
    /// </summary>
    public enum EDFAnnotationSignalPosition
    {
        /// <summary>
        /// The numbers are the native position codes, which is why Start is 2 and End is 0.
        /// </summary>
        Start = 2,
        Middle = 1,
        End = 0
    }
}
