/*
 * Code-behind for a page whose constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace Calvomex.ModManager.Views.Pages
{
    public partial class ClientsPage : UserControl
    {
        public ClientsPage()
        {
            InitializeComponent();
        }
    }
}
