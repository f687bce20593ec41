using CefSharp;
using System.IO;

namespace KatipBrowser.Helpers;

public class DownloadHandler : IDownloadHandler
{
    public event Action<string, long>? OnDownloadStarted;
    public event Action<string, int, long, long, long>? OnDownloadProgress;
    public event Action<string, string>? OnDownloadCompleted;
    public event Action<string>? OnDownloadCancelled;

    public bool CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, string url, string requestMethod)
    {
        return true;
    }

    public bool OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback)
    {
        var fileName = downloadItem.SuggestedFileName;
        var totalSize = downloadItem.TotalBytes;

        OnDownloadStarted?.Invoke(fileName, totalSize);

        if (!callback.IsDisposed)
        {
            var defaultPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads",
                fileName
            );
            callback.Continue(defaultPath, showDialog: true);
        }

        return false;
    }

    public void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback)
    {
        var fileName = downloadItem.SuggestedFileName;

        if (downloadItem.IsComplete)
        {
            OnDownloadCompleted?.Invoke(fileName, downloadItem.FullPath ?? "");
        }
        else if (downloadItem.IsCancelled)
        {
            OnDownloadCancelled?.Invoke(fileName);
        }
        else if (downloadItem.IsInProgress)
        {
            var totalBytes = downloadItem.TotalBytes;
            var receivedBytes = downloadItem.ReceivedBytes;
            var percentComplete = totalBytes > 0 ? (int)((receivedBytes * 100) / totalBytes) : 0;
            var speed = downloadItem.CurrentSpeed; // Bytes per second
            
            OnDownloadProgress?.Invoke(fileName, percentComplete, receivedBytes, totalBytes, speed);
        }
    }
}
