/*
 * Plain settable record for one entry: a name, a path, a separator flag, a kind and a target.
 */
namespace MultiDock
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public bool Separator { get; set; }
        public string Kind { get; set; }
        public string Target { get; set; }
    }
}
