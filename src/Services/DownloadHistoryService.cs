/*
 * Keeps up to 500 download records in memory, newest first, and rewrites the whole list to a JSON
 * file in local application data after each change. The file is read once in the constructor. A
 * missing or unreadable file starts an empty history, and write errors are ignored.
 */
using System.IO;
using System.Text.Json;
using KatipBrowser.Models;

namespace KatipBrowser.Services;

public class DownloadHistoryService
{
    private readonly string _filePath;
    private List<DownloadRecord> _records;

    public DownloadHistoryService()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OsgbKatipBrowser");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "download_history.json");
        _records = LoadFromFile();
    }

    public void AddRecord(string fileName, string fullPath, long fileSize, int branchId, string branchName)
    {
        var record = new DownloadRecord
        {
            FileName = fileName,
            FullPath = fullPath,
            DownloadedAt = DateTime.Now,
            FileSizeBytes = fileSize,
            BranchId = branchId,
            BranchName = branchName
        };
        _records.Insert(0, record);
        // Inserting at index 0 keeps the newest first, so trimming to 500 drops the oldest: the
        // 501st add discards the earliest record.
        if (_records.Count > 500) _records = _records.Take(500).ToList();
        SaveToFile();
    }

    public List<DownloadRecord> GetByBranch(int branchId)
        => _records.Where(r => r.BranchId == branchId).ToList();

    /// <summary>
    /// Returns a new list, so callers adding or removing items don't change the stored one.
    /// </summary>
    public List<DownloadRecord> GetAll() => _records.ToList();

    public void Remove(DownloadRecord record)
    {
        // List.Remove deletes the first record equal to the argument. The file is rewritten even
        // when nothing matched.
        _records.Remove(record);
        SaveToFile();
    }

    public void ClearBranch(int branchId)
    {
        _records.RemoveAll(r => r.BranchId == branchId);
        SaveToFile();
    }

    private List<DownloadRecord> LoadFromFile()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                var json = File.ReadAllText(_filePath);
                return JsonSerializer.Deserialize<List<DownloadRecord>>(json) ?? new();
            }
        }
        catch { }
        return new();
    }

    private void SaveToFile()
    {
        try
        {
            var json = JsonSerializer.Serialize(_records, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_filePath, json);
        }
        catch { }
    }
}
