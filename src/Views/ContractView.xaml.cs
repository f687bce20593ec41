/*
 * Code-behind for the contract view, which only loads its XAML layout.
 */
using System.Windows.Controls;

namespace KatipBrowser.Views;

/// <summary>
/// Sözleşme görünümü.
/// </summary>
public partial class ContractView : UserControl
{
    public ContractView()
    {
        InitializeComponent();
    }
}
