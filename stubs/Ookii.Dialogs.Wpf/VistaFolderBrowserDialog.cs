// Stand-in for Ookii.Dialogs.Wpf's VistaFolderBrowserDialog (the library is not served by the package
// registry here): the members the program calls, choosing the folder through the Windows Forms dialog.
using System.Windows.Forms;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string Description { get; set; } = "";

        public bool UseDescriptionForTitle { get; set; }

        public string SelectedPath { get; set; } = "";

        public bool? ShowDialog()
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = Description,
                SelectedPath = SelectedPath ?? "",
                ShowNewFolderButton = true
            };
            if (dialog.ShowDialog() != DialogResult.OK)
                return false;
            SelectedPath = dialog.SelectedPath;
            return true;
        }
    }
}
