// Platzhalter fuer ProtectKeysWithDpapi: die Variante des Frameworks wirft ausserhalb von Windows
// PlatformNotSupportedException, sobald das erste Sitzungs-Cookie geschrieben wird. Diese Klasse im
// globalen Namensraum hat fuer Program.cs Vorrang; der Schluesselbund bleibt als einfache Dateien
// in .dpkeys liegen.
using Microsoft.AspNetCore.DataProtection;

public static class DpapiErsatzExtensions
{
    public static IDataProtectionBuilder ProtectKeysWithDpapi(this IDataProtectionBuilder builder) => builder;
}
