using System.IO.Compression;
using Microsoft.Data.Sqlite;

namespace LeiheVerwaltung.Services;

/// <summary>
/// Datensicherung als Zip: die Datenbank (per VACUUM INTO kopiert, bleibt verschlüsselt) und die
/// bereits versiegelten Dateien aus Uploads. Nach jeder Sicherung werden Sicherungen gelöscht,
/// die älter als AufbewahrungJahre sind.
/// </summary>
public class BackupService
{
    private const string Praefix = "LeihManager-Sicherung_";

    private readonly string _dbPath;
    private readonly string _dbPassword;
    private readonly string _uploadsFolder;
    /// <summary>
    /// Serializes timer and manual backups so they do not share a folder or temp copy at the same
    /// time.
    /// </summary>
    private readonly object _sperre = new();
    private string? _eigenerOrdner;
    private System.Threading.Timer? _timer;

    public BackupService(string dbPath, string dbPassword, string uploadsFolder)
    {
        _dbPath = dbPath;
        _dbPassword = dbPassword;
        _uploadsFolder = uploadsFolder;
    }

    public int AufbewahrungJahre { get; set; } = 1;

    public bool IsRunning { get; private set; }

    /// <summary>null oder leer: der Standardordner "Sicherungen" neben der Datenbank.</summary>
    public void SetCustomFolder(string? folder) =>
        _eigenerOrdner = string.IsNullOrWhiteSpace(folder) ? null : folder;

    public string GetBackupFolder() =>
        _eigenerOrdner ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_dbPath))!, "Sicherungen");

    /// <summary>Sichert alle 24 Stunden, solange das Programm läuft.</summary>
    public void Start()
    {
        if (IsRunning) return;
        IsRunning = true;
        // The first backup runs 24 hours after Start, not immediately. Errors are caught so the
        // timer keeps firing.
        _timer = new System.Threading.Timer(_ =>
        {
            try { TakeBackupNow(); }
            catch (Exception ex) { Console.Error.WriteLine("[Sicherung] Fehlgeschlagen: " + ex.Message); }
        }, null, TimeSpan.FromHours(24), TimeSpan.FromHours(24));
    }

    /// <summary>Erstellt eine Sicherung und gibt den Pfad der Zip-Datei zurück.</summary>
    public string TakeBackupNow()
    {
        lock (_sperre)
        {
            string ordner = GetBackupFolder();
            Directory.CreateDirectory(ordner);
            // Milliseconds keep two backups in the same second apart, for example
            // LeihManager-Sicherung_2024-05-01_10-00-00-123.zip.
            string zipPfad = Path.Combine(ordner, $"{Praefix}{DateTime.Now:yyyy-MM-dd_HH-mm-ss-fff}.zip");
            // Temporary database copy next to the zip. It is deleted in finally even when the
            // backup fails.
            string dbKopie = zipPfad + ".db";
            try
            {
                // Without pooling, disposing the connection releases the database file.
                var csb = new SqliteConnectionStringBuilder { DataSource = _dbPath, Password = _dbPassword, Pooling = false };
                using (var conn = new SqliteConnection(csb.ToString()))
                {
                    conn.Open();
                    using var cmd = conn.CreateCommand();
                    // VACUUM INTO fails if the target file already exists and is not empty. The
                    // timestamped name keeps it new.
                    cmd.CommandText = "VACUUM INTO $ziel;";
                    cmd.Parameters.AddWithValue("$ziel", dbKopie);
                    cmd.ExecuteNonQuery();
                }
                using var zip = ZipFile.Open(zipPfad, ZipArchiveMode.Create);
                zip.CreateEntryFromFile(dbKopie, Path.GetFileName(_dbPath));
                if (Directory.Exists(_uploadsFolder))
                {
                    foreach (var datei in Directory.GetFiles(_uploadsFolder, "*", SearchOption.AllDirectories))
                        zip.CreateEntryFromFile(datei,
                            "Uploads/" + Path.GetRelativePath(_uploadsFolder, datei).Replace('\\', '/'));
                }
            }
            finally
            {
                // File.Delete does not throw when the copy was never created.
                File.Delete(dbKopie);
            }

            // With AufbewahrungJahre = 1, zips last written more than a year before now are
            // removed. The zip just written is never removed.
            DateTime grenze = DateTime.Now.AddYears(-AufbewahrungJahre);
            foreach (var alt in Directory.GetFiles(ordner, Praefix + "*.zip"))
            {
                if (alt != zipPfad && File.GetLastWriteTime(alt) < grenze) File.Delete(alt);
            }
            return zipPfad;
        }
    }
}
