using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;

namespace KatipBrowser.Views
{
    /// <summary>
    /// Startup splash shown while the application starts.
    /// </summary>
    public partial class StartupLoadingWindow : Window
    {
        /// <summary>
        /// Sets a control's text, so call it on the window's UI thread.
        /// </summary>
        public void SetStatus(string text) => LoadingText.Text = text;

        public StartupLoadingWindow()
        {
            InitializeComponent();
        }
    }
}
