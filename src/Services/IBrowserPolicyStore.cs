namespace KatipBrowser.Services;

/// <summary>
/// Tarayici politika (policy) ayarlarini okuyan ve yazan depo.
/// </summary>
public interface IBrowserPolicyStore
{
    /// <summary>
    /// Verilen yoldaki degerleri okur.
    /// </summary>
    IReadOnlyDictionary<string, string> Read(string path);

    /// <summary>
    /// Verilen yola string deger olarak yazar.
    /// </summary>
    void Write(string path, string name, string value);
}
