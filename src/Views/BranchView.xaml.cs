/*
 * Code-behind for a user control that only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace KatipBrowser.Views
{
    public partial class BranchView : UserControl
    {
        public BranchView()
        {
            InitializeComponent();
        }
    }
}
