namespace Calvomex.ModManager.Services
{
    /// <summary>What the mod changed in one client file before it touched it.</summary>
    internal sealed class ClientRestore
    {
        public string Path { get; set; }
        public string Type { get; set; }
        public string Match { get; set; }
        public string Was { get; set; }
        public string Now { get; set; }
        public string Anchor { get; set; }
    }
}
