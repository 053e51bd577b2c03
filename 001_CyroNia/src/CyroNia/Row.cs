namespace CyroNia
{
    /// <summary>One element in the panel's structure grid. The grid binds the properties by name;
    /// the results stay "" until Calculate fills them.</summary>
    public class Row
    {
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Area { get; set; } = "";
        public string Linked { get; set; } = "";
        public string XL { get; set; } = "";
        public string Z0 { get; set; } = "";
        public string S { get; set; } = "";
        public string Span { get; set; } = "";
        public string Pressure { get; set; } = "";
        public string Required { get; set; } = "";
        public string Util { get; set; } = "";
        public string Status { get; set; } = "";
    }
}
