/*
 * Builds and checks license keys whose SHA-256 ECDSA signature covers the prefix, the normalized
 * installation id and the expiry day. Create prints the prefix, the day and the signature in hex
 * groups. Verify runs TryParse to recover the day and signature, then checks them against a Base64
 * SubjectPublicKeyInfo key. LicenseStatus carries a check's outcome and derives the expiry
 * warning.
 */
using System.Security.Cryptography;
using System.Globalization;
using System.Text;
namespace LeiheVerwaltung.Services;
public static class LicenseKeyFormat
{
    public const string Prefix = "LM1";
    /// <summary>
    /// Uppercases and keeps only letters and digits, so "ab-12 c" becomes "AB12C" and the id's
    /// punctuation never affects the signature.
    /// </summary>
    public static string NormalizeId(string? value) => new((value ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
    public static string Datum(DateTime date) => date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
    public static byte[] Payload(string installationId, DateTime validUntil) => Encoding.UTF8.GetBytes($"{Prefix}|{NormalizeId(installationId)}|{Datum(validUntil)}");
    public static DateTime SchoolYearEnd(int startYear) => new(startYear + 1, 7, 31);
    public static string Create(ECDsa privateKey, string installationId, DateTime validUntil)
    {
        byte[] signature = privateKey.SignData(Payload(installationId, validUntil.Date), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        string hex = Convert.ToHexString(signature);
        // TryParse accepts only 128 hex digits, a 64-byte signature, which is 16 groups of eight.
        var parts = Enumerable.Range(0,hex.Length/8).Select(i=>hex.Substring(i*8,8));
        return $"{Prefix}-{Datum(validUntil)}-{string.Join("-",parts)}";
    }
    public static bool TryParse(string? key,out DateTime validUntil,out byte[] signature)
    {
        validUntil=default; signature=[]; if(string.IsNullOrWhiteSpace(key))return false;
        // Whitespace is dropped first, so keys pasted with spaces or line breaks still parse; all
        // groups after the day are joined, so their split does not matter.
        var groups=new string((key??"").Where(c=>!char.IsWhiteSpace(c)).ToArray()).Split('-');
        if(groups.Length<3||!groups[0].Equals(Prefix,StringComparison.OrdinalIgnoreCase))return false;
        if(!DateTime.TryParseExact(groups[1],"yyyyMMdd",CultureInfo.InvariantCulture,DateTimeStyles.None,out validUntil))return false;
        string hex=string.Concat(groups.Skip(2)); if(hex.Length!=128||!hex.All(Uri.IsHexDigit))return false; signature=Convert.FromHexString(hex); return true;
    }
    public static bool Verify(string? key,string publicKeyBase64,string? installationId,out DateTime validUntil)
    {
        if(!TryParse(key,out validUntil,out byte[] sig))return false;
        // The day read from the key is part of the signed payload, so a key with an edited day
        // fails here.
        try{using ECDsa ecdsa=ECDsa.Create();ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64),out _);return ecdsa.VerifyData(Payload(installationId??"",validUntil),sig,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation);}
        catch(Exception ex)when(ex is CryptographicException or FormatException){return false;}
    }
}
public record LicenseStatus(bool Gueltig,DateTime? GueltigBis,bool Abgelaufen,int? TageBisAblauf)
{
    public const int WarnTage=30;
    /// <summary>
    /// A null day count gives no warning; with 30 or fewer days left on a valid, unexpired key it
    /// does.
    /// </summary>
    public bool Warnung=>Gueltig&&!Abgelaufen&&TageBisAblauf is<=WarnTage;
}
