/*
 * Covers licensing and the single admin account over HTTP, against a TestApp whose license service
 * trusts the test signing key and takes today from app.Heute. Keys are minted with
 * LicenseKeyFormat for the installation id, posted to /api/lizenz and read back through
 * /api/lizenz/status. Moving Heute forward simulates expiry without waiting. The account tests
 * register, log out and log in, with session state carried by one HttpClient. The last test calls
 * the key format directly: a signed date round trip, tampering with the date or the signature, and
 * malformed keys.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using LeiheVerwaltung.Services;

namespace LeiheVerwaltung.Tests;

public class LizenzTests
{
    [Fact]
    public async Task Aktivierung_SchaltetLizenzFrei()
    {
        using var app = new TestApp();
        var client = app.CreateClient();
        var vorher = await client.GetFromJsonAsync<JsonElement>("/api/lizenz/status");
        Assert.False(vorher.GetProperty("gueltig").GetBoolean());
        // An installation id is reported even before activation, because the keys minted by
        // TestApp are bound to it.
        Assert.False(string.IsNullOrEmpty(vorher.GetProperty("installationsId").GetString()));

        var antwort = await app.AktiviereAsync(client, app.Heute.AddDays(100));

        // Activation answers 204, after which the status counts exactly 100 days until the expiry
        // date.
        Assert.Equal(HttpStatusCode.NoContent, antwort.StatusCode);
        var nachher = await client.GetFromJsonAsync<JsonElement>("/api/lizenz/status");
        Assert.True(nachher.GetProperty("gueltig").GetBoolean());
        Assert.Equal(100, nachher.GetProperty("tageBisAblauf").GetInt32());
    }

    [Fact]
    public async Task Anmeldung_KontoAnlegenFalschesPasswortUndAnmelden()
    {
        using var app = new TestApp();
        var client = app.CreateClient();
        (await app.AktiviereAsync(client, app.Heute.AddYears(1))).EnsureSuccessStatusCode();
        // A fresh data folder has no account yet.
        var konto = await client.GetFromJsonAsync<JsonElement>("/api/auth/hat-konto");
        Assert.False(konto.GetProperty("hatKonto").GetBoolean());

        var reg = await client.PostAsJsonAsync("/api/auth/registrieren", new { benutzername = "admin", passwort = "geheim123" });
        Assert.Equal(HttpStatusCode.OK, reg.StatusCode);
        // Registering also signs the client in, so the protected list answers 200 immediately.
        // After logout the same request answers 401.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/zimmetler")).StatusCode);
        await client.PostAsync("/api/auth/logout", null);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/zimmetler")).StatusCode);

        var falsch = await client.PostAsJsonAsync("/api/auth/login", new { benutzername = "admin", passwort = "falsch" });
        Assert.Equal(HttpStatusCode.Unauthorized, falsch.StatusCode);
        var richtig = await client.PostAsJsonAsync("/api/auth/login", new { benutzername = "admin", passwort = "geheim123" });
        Assert.Equal(HttpStatusCode.OK, richtig.StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/zimmetler")).StatusCode);
        Assert.True((await client.GetFromJsonAsync<JsonElement>("/api/auth/hat-konto")).GetProperty("hatKonto").GetBoolean());
    }

    [Fact]
    public async Task Aktivierung_LehntFremdeAbgelaufeneUndKuerzereSchluesselAb()
    {
        using var app = new TestApp();
        var client = app.CreateClient();
        (await app.AktiviereAsync(client, app.Heute.AddDays(200))).EnsureSuccessStatusCode();

        // Posts a key, requires 400, and returns the error text for the message checks below.
        async Task<string> Abgelehnt(string schluessel)
        {
            var antwort = await client.PostAsJsonAsync("/api/lizenz", new { schluessel });
            Assert.Equal(HttpStatusCode.BadRequest, antwort.StatusCode);
            return await antwort.Content.ReadAsStringAsync();
        }

        // The rejections in order are a key signed for another installation id, an expiry already
        // past, an expiry earlier than the current 200-day license, and a blank entry.
        Assert.Contains("nicht gültig", await Abgelehnt(app.Schluessel(app.Heute.AddDays(300), "ANDERE-INSTALLATION")));
        Assert.Contains("abgelaufen", await Abgelehnt(app.Schluessel(app.Heute.AddDays(-1))));
        Assert.Contains("kürzer", await Abgelehnt(app.Schluessel(app.Heute.AddDays(100))));
        Assert.Contains("eingeben", await Abgelehnt(" "));
        var status = await client.GetFromJsonAsync<JsonElement>("/api/lizenz/status");
        // None of the rejected keys changed the active license, which still has 200 days left.
        Assert.Equal(200, status.GetProperty("tageBisAblauf").GetInt32());
    }

    [Fact]
    public async Task AbgelaufeneLizenz_NurLesen_OhneLizenz402()
    {
        using var app = new TestApp();
        var ohne = app.CreateClient();
        // Without any license, even the account and document queries answer 402.
        Assert.Equal((HttpStatusCode)402, (await ohne.GetAsync("/api/auth/hat-konto")).StatusCode);
        Assert.Equal((HttpStatusCode)402, (await ohne.GetAsync("/api/dokumente")).StatusCode);

        var (client, _) = await app.AngemeldetAsync();
        // Heute moves one day past the one-year license granted by AngemeldetAsync, so that
        // license is now expired.
        app.Heute = app.Heute.AddYears(1).AddDays(1);

        // With an expired license, reads still answer 200, writes answer 423, and the status
        // reports that work continued past expiry.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/zimmetler")).StatusCode);
        var schreiben = await client.PutAsJsonAsync("/api/dokumente/Vertragsvorlage/version", new { version = "2" });
        Assert.Equal((HttpStatusCode)423, schreiben.StatusCode);
        var status = await client.GetFromJsonAsync<JsonElement>("/api/lizenz/status");
        Assert.True(status.GetProperty("abgelaufenWeitergearbeitet").GetBoolean());
    }

    [Fact]
    public async Task Registrieren_ZweitesKontoUndLeereFelderAbgelehnt()
    {
        using var app = new TestApp();
        var (client, _) = await app.AngemeldetAsync();
        var leer = await client.PostAsJsonAsync("/api/auth/registrieren", new { benutzername = "x", passwort = "" });
        Assert.Equal(HttpStatusCode.BadRequest, leer.StatusCode);
        var zweites = await client.PostAsJsonAsync("/api/auth/registrieren", new { benutzername = "zweiter", passwort = "geheim" });
        Assert.Equal(HttpStatusCode.Conflict, zweites.StatusCode);
    }

    [Fact]
    public void Schluesselformat_VerweigertGeaendertesDatumUndSignatur()
    {
        // Exported as base64 SubjectPublicKeyInfo, the same form TestApp hands to the
        // LicenseService.
        string oeffentlich = Convert.ToBase64String(TestApp.TestSchluessel.ExportSubjectPublicKeyInfo());
        var bis = new DateTime(2030, 7, 31);
        string schluessel = LicenseKeyFormat.Create(TestApp.TestSchluessel, "ab12-cd34", bis);
        // The key was created for ab12-cd34 yet verifies against AB12CD34, so the id matches
        // regardless of case and hyphen; the date read back equals the one signed.
        Assert.True(LicenseKeyFormat.Verify(schluessel, oeffentlich, "AB12CD34", out var gelesen));
        Assert.Equal(bis, gelesen);

        // The key text carries the date as 20300731, and changing it to 2031 must break
        // verification.
        string anderesDatum = schluessel.Replace("20300731", "20310731");
        Assert.False(LicenseKeyFormat.Verify(anderesDatum, oeffentlich, "AB12CD34", out _));
        char letztes = schluessel[^1];
        // Flipping only the last character (to 1 if it was 0, otherwise to 0) must fail
        // verification too.
        string andereSignatur = schluessel[..^1] + (letztes == '0' ? '1' : '0');
        Assert.False(LicenseKeyFormat.Verify(andereSignatur, oeffentlich, "AB12CD34", out _));
        // Cutting two characters, or a non-numeric date followed by 128 zeros, is rejected already
        // by TryParse.
        Assert.False(LicenseKeyFormat.TryParse(schluessel[..^2], out _, out _));
        Assert.False(LicenseKeyFormat.TryParse("LM1-2030xx31-" + new string('0', 128), out _, out _));
    }
}
