/*
 * Lists backup codes in a dialog and closes it as soon as a row is picked, exposing that row's
 * code.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace KatipBrowser.Views
{
    /// <summary>
    /// One row in the backup code list; only Code is read when the row is picked.
    /// </summary>
    public class BackupCodeItem
    {
        public int Index { get; set; }
        public int Id { get; set; }
        public string Code { get; set; } = "";
        public string Status { get; set; } = "";
    }

    public partial class BackupCodesDialog : Window
    {
        /// <summary>
        /// Null unless a row was picked.
        /// </summary>
        public string? SelectedCode { get; private set; }

        public BackupCodesDialog(List<BackupCodeItem> items)
        {
            InitializeComponent();
            CodesListView.ItemsSource = items;
        }

        /// <summary>
        /// Picking a row sets SelectedCode and a true DialogResult, then closes; a selection that
        /// is not a BackupCodeItem, such as a cleared one, does nothing.
        /// </summary>
        private void CodesListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CodesListView.SelectedItem is BackupCodeItem item)
            {
                SelectedCode = item.Code;
                DialogResult = true;
                Close();
            }
        }
    }
}
