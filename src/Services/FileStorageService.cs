using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace LeiheVerwaltung.Services;

/// <summary>
/// Verschlüsselte Dateiablage unter &lt;Datenordner&gt;/Uploads. Inhalte werden mit AES-GCM unter
/// einem aus dem Datenbankpasswort abgeleiteten Schlüssel versiegelt; eine kurze Kennung am
/// Dateianfang markiert versiegelte Dateien. Gespeichert wird der Pfad unterhalb von Uploads.
/// </summary>
public class FileStorageService
{
    /// <summary>
    /// Sealed layout: Kennung (6 bytes), nonce (12), tag (16), ciphertext. A 100-byte file is
    /// stored as 134 bytes.
    /// </summary>
    private static readonly byte[] Kennung = "LMENC1"u8.ToArray();
    private const int NonceLaenge = 12;
    private const int TagLaenge = 16;

    private readonly string _uploads;
    private readonly byte[] _schluessel;

    public FileStorageService(string dataRoot, string dbPassword)
    {
        _uploads = Path.Combine(dataRoot, "Uploads");
        // No salt is used, so the same password always gives the same 32-byte key. Changing the
        // database password makes sealed files unreadable.
        _schluessel = HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(dbPassword), 32,
            info: Encoding.UTF8.GetBytes("LeihManager.Uploads"));
    }

    public void EnsureFolders()
    {
        foreach (var ordner in new[] { "Dokumente", "ZimmetBilder", "EntitaetDateien" })
            Directory.CreateDirectory(Path.Combine(_uploads, ordner));
    }

    /// <summary>Versiegelt alle noch unverschlüsselten Dateien älterer Versionen an Ort und Stelle.</summary>
    public void MigratePlaintextFiles()
    {
        if (!Directory.Exists(_uploads)) return;
        foreach (var datei in Directory.GetFiles(_uploads, "*", SearchOption.AllDirectories))
        {
            byte[] inhalt = File.ReadAllBytes(datei);
            // Sealed files are skipped, so this can run on every start. A plain file that starts
            // with Kennung and has at least 34 bytes is left as is.
            if (!IstVersiegelt(inhalt)) SchreibeVersiegelt(datei, inhalt);
        }
    }

    public bool Exists(string? speicherpfad) =>
        !string.IsNullOrWhiteSpace(speicherpfad) && File.Exists(Vollpfad(speicherpfad));

    public async Task<string> SaveDokumentAsync(string typ, IFormFile datei)
    {
        await using var eingabe = datei.OpenReadStream();
        return await SaveDokumentAsync(typ, datei.FileName, eingabe);
    }

    public async Task<string> SaveDokumentAsync(string typ, string dateiname, Stream inhalt)
    {
        using var puffer = new MemoryStream();
        await inhalt.CopyToAsync(puffer);
        // The stored path is relative to Uploads and uses '/'. For example, typ "Vertrag" with
        // "a.pdf" gives "Dokumente/Vertrag_<32 hex digits>.pdf".
        string pfad = $"Dokumente/{SichererName(typ)}_{Guid.NewGuid():N}{SichererName(Path.GetExtension(dateiname))}";
        SchreibeVersiegelt(Vollpfad(pfad), puffer.ToArray());
        return pfad;
    }

    public Task<string> SaveZimmetBildAsync(int zimmetId, string contentType, byte[] daten)
    {
        // "image/png" gives "png". A value without '/' is used whole.
        string endung = SichererName(contentType.Split('/').Last());
        string pfad = $"ZimmetBilder/{zimmetId}_{Guid.NewGuid():N}.{endung}";
        SchreibeVersiegelt(Vollpfad(pfad), daten);
        return Task.FromResult(pfad);
    }

    /// <summary>Liefert den entschlüsselten Inhalt.</summary>
    public Stream OpenRead(string speicherpfad)
    {
        byte[] inhalt = File.ReadAllBytes(Vollpfad(speicherpfad));
        // Files not yet migrated are returned unchanged.
        if (!IstVersiegelt(inhalt)) return new MemoryStream(inhalt, writable: false);
        int kopf = Kennung.Length;
        var nonce = inhalt.AsSpan(kopf, NonceLaenge);
        var tag = inhalt.AsSpan(kopf + NonceLaenge, TagLaenge);
        var chiffre = inhalt.AsSpan(kopf + NonceLaenge + TagLaenge);
        byte[] klartext = new byte[chiffre.Length];
        using var aes = new AesGcm(_schluessel, TagLaenge);
        // Throws if the tag does not match, for example with a different key or an altered file.
        aes.Decrypt(nonce, chiffre, tag, klartext);
        return new MemoryStream(klartext, writable: false);
    }

    public void DeleteIfExists(string? speicherpfad)
    {
        if (Exists(speicherpfad)) File.Delete(Vollpfad(speicherpfad!));
    }

    private string Vollpfad(string speicherpfad) => Path.Combine(_uploads, speicherpfad);

    private static bool IstVersiegelt(byte[] inhalt) =>
        inhalt.Length >= Kennung.Length + NonceLaenge + TagLaenge && inhalt.AsSpan(0, Kennung.Length).SequenceEqual(Kennung);

    private void SchreibeVersiegelt(string pfad, byte[] klartext)
    {
        byte[] ergebnis = new byte[Kennung.Length + NonceLaenge + TagLaenge + klartext.Length];
        Kennung.CopyTo(ergebnis, 0);
        var nonce = ergebnis.AsSpan(Kennung.Length, NonceLaenge);
        // A fresh random nonce for every write. Reusing a nonce under the same key breaks AES-GCM.
        RandomNumberGenerator.Fill(nonce);
        using (var aes = new AesGcm(_schluessel, TagLaenge))
            aes.Encrypt(nonce, klartext, ergebnis.AsSpan(Kennung.Length + NonceLaenge + TagLaenge),
                ergebnis.AsSpan(Kennung.Length + NonceLaenge, TagLaenge));
        Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
        // Writing a temp file and then moving it leaves either the old file or the complete new
        // one.
        string temp = pfad + ".tmp";
        File.WriteAllBytes(temp, ergebnis);
        File.Move(temp, pfad, overwrite: true);
    }

    /// <summary>
    /// Keeps letters, digits, '.' and '-'. For example, "Miet vertrag!" becomes "Mietvertrag".
    /// </summary>
    private static string SichererName(string wert) =>
        new(wert.Where(c => char.IsLetterOrDigit(c) || c == '.' || c == '-').ToArray());
}
