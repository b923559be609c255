// Platzhalter fuer die Windows-DPAPI (System.Security.Cryptography.ProtectedData), die es auf
// diesen Rechnern nicht gibt: AES-GCM unter einem zufaelligen 32-Byte-Geheimnis des aktuellen
// Benutzers in ~/.dpapi-ersatz (nur fuer ihn lesbar); die Entropie geht als zugeordnete Daten ein.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1
}

public static class ProtectedData
{
    private const int NonceLaenge = 12;
    private const int TagLaenge = 16;

    /// <summary>
    /// This stub ignores scope: LocalMachine still uses the per-user secret, while Windows DPAPI
    /// lets any account on that machine decrypt.
    /// </summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        byte[] ergebnis = new byte[NonceLaenge + TagLaenge + userData.Length];
        var nonce = ergebnis.AsSpan(0, NonceLaenge);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Geheimnis(), TagLaenge);
        aes.Encrypt(nonce, userData, ergebnis.AsSpan(NonceLaenge + TagLaenge),
            ergebnis.AsSpan(NonceLaenge, TagLaenge), optionalEntropy);
        return ergebnis;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceLaenge + TagLaenge)
            throw new CryptographicException("Die Daten sind zu kurz.");
        byte[] klartext = new byte[encryptedData.Length - NonceLaenge - TagLaenge];
        using var aes = new AesGcm(Geheimnis(), TagLaenge);
        aes.Decrypt(encryptedData.AsSpan(0, NonceLaenge), encryptedData.AsSpan(NonceLaenge + TagLaenge),
            encryptedData.AsSpan(NonceLaenge, TagLaenge), klartext, optionalEntropy);
        return klartext;
    }

    private static byte[] Geheimnis()
    {
        string pfad = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dpapi-ersatz");
        try
        {
            byte[] neu = RandomNumberGenerator.GetBytes(32);
            using var datei = new FileStream(pfad, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            });
            datei.Write(neu);
            return neu;
        }
        catch (IOException) when (File.Exists(pfad))
        {
            return File.ReadAllBytes(pfad);
        }
    }
}
