/*
 * Holds one tab's branch id and name, its view, view model and header button, and reports whether
 * the view is a standalone browser.
 */
using System.Windows.Controls;
using KatipBrowser.ViewModels;
using KatipBrowser.Views;

namespace KatipBrowser;

public class BrowserTab
{
    public int BranchId { get; set; }
    public string BranchName { get; set; } = string.Empty;
    public UserControl View { get; set; } = null!;
    public BrowserViewModel ViewModel { get; set; } = null!;
    public bool IsStandalone => View is StandaloneBrowserView;
    public Border TabButton { get; set; } = null!;
}
