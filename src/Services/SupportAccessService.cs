using System.Security.Cryptography;

namespace LeiheVerwaltung.Services;

/// <summary>
/// Installations-ID dieser Installation: einmal zufällig erzeugt und in .installationid im
/// Datenordner abgelegt, danach unverändert wieder gelesen.
/// </summary>
public class SupportAccessService
{
    private readonly string _idPfad;
    private readonly object _sperre = new();
    private string? _id;

    public SupportAccessService(string dataRoot)
    {
        _idPfad = Path.Combine(dataRoot, ".installationid");
    }

    public string GetInstallationId()
    {
        // The lock keeps concurrent first calls from each writing a different ID.
        lock (_sperre)
        {
            if (_id != null) return _id;
            if (File.Exists(_idPfad))
            {
                string gelesen = File.ReadAllText(_idPfad).Trim();
                // An empty or whitespace-only file counts as missing and is overwritten with a new
                // ID.
                if (gelesen.Length > 0) return _id = gelesen;
            }
            string hex = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
            // Eight random bytes give 16 uppercase hex digits in four groups of four, e.g.
            // 0A1B-2C3D-4E5F-6071.
            string neu = string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
            File.WriteAllText(_idPfad, neu);
            return _id = neu;
        }
    }
}
