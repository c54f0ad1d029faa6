namespace Calvomex.ModManager.Services.Diagnostics
{
    /// <summary>
    /// Thrown when a downloaded package is not the one the catalog describes.
    /// </summary>
    public class PackageSizeMismatchException : System.IO.IOException
    {
        public PackageSizeMismatchException(string message)
            : base(message)
        {
        }
    }
}
