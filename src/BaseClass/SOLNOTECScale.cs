namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A value with the range and step that a user interface may set it in.
    /// </summary>
    public class SOLNOTECScale
    {
        public SOLNOTECScale()
        {
        }

        public double value { get; set; }
        public double min { get; set; }
        public double max { get; set; }
        public double step { get; set; }
    }
}
