namespace CyroNia
{
    /// <summary>One window in the panel's glazing grid. The grid binds the properties by name;
    /// the results stay "" until Calculate fills them.</summary>
    public class GlzRow
    {
        public string Name { get; set; } = "";
        public string Area { get; set; } = "";
        public string Material { get; set; } = "";
        public string Linked { get; set; } = "";
        public string B { get; set; } = "";
        public string A { get; set; } = "";
        public string Pressure { get; set; } = "";
        public string Required { get; set; } = "";
        public string Actual { get; set; } = "";
        public string Util { get; set; } = "";
        public string Status { get; set; } = "";
    }
}
