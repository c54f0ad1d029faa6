namespace Calvomex.ModManager.Services.Diagnostics
{
    /// <summary>
    /// A transfer that ended before the whole file arrived.
    /// </summary>
    public class DownloadIncompleteException : System.IO.IOException
    {
        public DownloadIncompleteException(string message)
            : base(message)
        {
        }
    }
}
