/*
 * Blocks one fixed site in Chrome, Edge and Firefox by adding it to each browser's machine policy
 * block list, then forces a Windows policy refresh and reads the lists back. ApplyAsync writes
 * through the injected store, calls the refresh delegate (RefreshWindowsPoliciesAsync in normal
 * use), and fills the presence flags from a second read. Errors from each step are collected
 * instead of thrown, so one browser's failure doesn't stop the others.
 */
using System.Diagnostics;
using System.IO;

namespace KatipBrowser.Services;

public sealed class BrowserPolicyService
{
    public const string Domain = "isgkatip.csgb.gov.tr";
    /// <summary>
    /// ApplyAsync maps the reread flags by index, so the order Chrome, Edge, Firefox must stay.
    /// Firefox's filter takes a URL pattern, not a bare host.
    /// </summary>
    public static readonly (string Name, string Key, string Value)[] Policies =
    [
        ("Chrome", @"SOFTWARE\Policies\Google\Chrome\URLBlocklist", Domain),
        ("Edge", @"SOFTWARE\Policies\Microsoft\Edge\URLBlocklist", Domain),
        ("Firefox", @"SOFTWARE\Policies\Mozilla\Firefox\WebsiteFilter\Block", $"*://{Domain}/*")
    ];

    private readonly IBrowserPolicyStore _store;
    private readonly Func<Task<int>> _refresh;

    public BrowserPolicyService(IBrowserPolicyStore store, Func<Task<int>> refresh)
    {
        _store = store; _refresh = refresh;
    }

    /// <summary>
    /// Only entries named "1" to "1000" are checked, and the value is compared ignoring case.
    /// </summary>
    private static bool Contains(IReadOnlyDictionary<string, string> values, string value)
        => Enumerable.Range(1, 1000).Any(i => values.TryGetValue(i.ToString(), out var current) && string.Equals(current, value, StringComparison.OrdinalIgnoreCase));

    public async Task<BrowserPolicyResult> ApplyAsync(bool elevated)
    {
        var result = new BrowserPolicyResult { IsElevated = elevated };
        var errors = new List<string>();
        if (!elevated) { result.ErrorMessage = "Yönetici yetkisi bulunmuyor."; result.CheckedAtUtc = DateTimeOffset.UtcNow; return result; }

        foreach (var policy in Policies)
        {
            try
            {
                var values = _store.Read(policy.Key);
                if (Contains(values, policy.Value)) continue;
                // Takes the lowest unused numeric name: with "1", "2" and "4" taken, this is 3.
                // When all 1000 are taken, FirstOrDefault returns 0, which the next line rejects.
                var slot = Enumerable.Range(1, 1000).FirstOrDefault(i => !values.ContainsKey(i.ToString()));
                if (slot == 0) throw new InvalidOperationException("1–1000 aralığında boş policy alanı bulunamadı.");
                _store.Write(policy.Key, slot.ToString(), policy.Value);
                result.AddedValueCount++;
            }
            catch (Exception ex) { errors.Add($"{policy.Name}: {ex.Message}"); }
        }

        try
        {
            // Runs after every write. A nonzero exit code, or a thrown error such as the timeout,
            // becomes an error entry.
            result.PolicyRefreshExitCode = await _refresh();
            result.PolicyRefreshSucceeded = result.PolicyRefreshExitCode == 0;
            if (!result.PolicyRefreshSucceeded) errors.Add($"gpupdate çıkış kodu: {result.PolicyRefreshExitCode}");
        }
        catch (Exception ex) { errors.Add("gpupdate: " + ex.Message); }

        var persisted = new bool[Policies.Length];
        for (var i = 0; i < Policies.Length; i++)
        {
            try
            {
                persisted[i] = Contains(_store.Read(Policies[i].Key), Policies[i].Value);
                if (!persisted[i]) errors.Add($"{Policies[i].Name}: yenileme sonrası kayıt doğrulanamadı.");
            }
            catch (Exception ex) { errors.Add($"{Policies[i].Name} doğrulama: " + ex.Message); }
        }
        result.ChromePolicyPresent = persisted[0];
        result.EdgePolicyPresent = persisted[1];
        result.FirefoxPolicyPresent = persisted[2];
        result.CheckedAtUtc = DateTimeOffset.UtcNow;
        var joined = string.Join(" | ", errors);
        // Null when nothing failed; otherwise the joined text, capped at 2000 characters.
        result.ErrorMessage = errors.Count == 0 ? null : joined[..Math.Min(2000, joined.Length)];
        return result;
    }

    public static async Task<int> RefreshWindowsPoliciesAsync()
    {
        using var process = new Process { StartInfo = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "gpupdate.exe"),
            Arguments = "/force /wait:-1",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        } };
        // Closing stdin and draining both output streams concurrently keep the child from blocking
        // on input or on a full pipe.
        process.Start();
        process.StandardInput.Close();
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        try { await process.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException)
        {
            // After 60 seconds the process tree is killed and drained, and the TimeoutException
            // reaches ApplyAsync as an error entry.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
            await Task.WhenAll(stdout, stderr);
            throw new TimeoutException("60 saniye içinde tamamlanmadı; başarılı sayılmadı.");
        }
        await Task.WhenAll(stdout, stderr);
        return process.ExitCode;
    }
}
