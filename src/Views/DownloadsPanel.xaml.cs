using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using KatipBrowser.Models;
using KatipBrowser.Services;

namespace KatipBrowser.Views;

/// <summary>
/// İndirme geçmişi: kayıtları listeler; dosyayı açar, klasörde gösterir veya listeden kaldırır.
/// </summary>
public partial class DownloadsPanel : UserControl
{
    private readonly DownloadHistoryService _history;

    public event Action? OnCloseRequested;

    public DownloadsPanel(DownloadHistoryService history)
    {
        InitializeComponent();
        _history = history;
        LoadDownloads();
    }

    public void LoadDownloads()
    {
        DownloadsList.ItemsSource = _history.GetAll();
    }

    private static DownloadRecord? RecordOf(object sender) => (sender as FrameworkElement)?.DataContext as DownloadRecord;

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (RecordOf(sender) is { } record && File.Exists(record.FullPath))
        {
            Process.Start(new ProcessStartInfo { FileName = record.FullPath, UseShellExecute = true })?.Dispose();
        }
    }

    private void ShowInFolder_Click(object sender, RoutedEventArgs e)
    {
        if (RecordOf(sender) is { } record && File.Exists(record.FullPath))
        {
            Process.Start("explorer.exe", $"/select,\"{record.FullPath}\"")?.Dispose();
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (RecordOf(sender) is { } record)
        {
            _history.Remove(record);
            LoadDownloads();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => OnCloseRequested?.Invoke();
}
