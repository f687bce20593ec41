using KatipBrowser.Services;

namespace KatipBrowser.Tests;

public class DownloadHistoryServiceTests
{
    [Fact]
    public void Records_are_listed_newest_first_and_kept_across_a_new_instance()
    {
        var history = new DownloadHistoryService();
        history.AddRecord("eski.pdf", "/tmp/eski.pdf", 10, 901, "Merkez");
        history.AddRecord("yeni.pdf", "/tmp/yeni.pdf", 20, 901, "Merkez");

        var reloaded = new DownloadHistoryService().GetByBranch(901);

        Assert.Equal(new[] { "yeni.pdf", "eski.pdf" }, reloaded.Select(r => r.FileName));
        Assert.Equal(20, reloaded[0].FileSizeBytes);
        Assert.Equal("Merkez", reloaded[0].BranchName);
    }

    [Fact]
    public void Removing_a_record_removes_it_from_the_stored_history()
    {
        var history = new DownloadHistoryService();
        history.AddRecord("kalan.pdf", "/tmp/kalan.pdf", 1, 902, "Şube");
        history.AddRecord("silinen.pdf", "/tmp/silinen.pdf", 1, 902, "Şube");

        history.Remove(history.GetByBranch(902)[0]);

        Assert.Equal("kalan.pdf", Assert.Single(new DownloadHistoryService().GetByBranch(902)).FileName);
    }
}
