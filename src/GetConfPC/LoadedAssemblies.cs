/*
 * Holds one loaded assembly's name, code base and version parts as strings; Main fills one per
 * assembly and joins them with slashes into a report line.
 */
namespace GetConfPC.Tools
{
    /// <summary>
    /// LoadedAssemblies
    /// </summary>
    public class LoadedAssemblies
    {
        public string Name { get; set; }
        public string CodeBase { get; set; }
        public string MajorVersion { get; set; }
        public string MinorVersion { get; set; }
        public string RevisionVersion { get; set; }
        public string MajorRevisionVersion { get; set; }
        public string MinorRevisionVersion { get; set; }
    }
}
