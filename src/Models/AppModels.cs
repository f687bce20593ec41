namespace KatipBrowser.Models;

public class AppConfig
{
    public string AuthToken { get; set; } = string.Empty;
    public string SavedUsername { get; set; } = string.Empty;
    public string SavedPassword { get; set; } = string.Empty;
    public bool RememberCredentials { get; set; }
    public int UserId { get; set; }
    public string UserFullName { get; set; } = string.Empty;
    public int LastSelectedBranchId { get; set; }
}

public class DownloadRecord
{
    public string FileName { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public DateTime DownloadedAt { get; set; }
    public long FileSizeBytes { get; set; }
    public int BranchId { get; set; }
    public string BranchName { get; set; } = string.Empty;
}
