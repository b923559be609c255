/*
 * Hosts the real Program in-process for each test, pointing XDG_DATA_HOME at a temporary or given
 * folder before the host starts. Because that environment variable is process-wide, test
 * parallelization is turned off for the whole assembly. Settings passed in are applied to the web
 * host, and the license clock comes from the settable Heute. Helpers mint keys, activate, register
 * and log in, and run work in a fresh database scope.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using LeiheVerwaltung.Data;
using LeiheVerwaltung.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LeiheVerwaltung.Tests;

/// <summary>
/// Startet das echte Program in einem eigenen Datenordner (XDG_DATA_HOME). Mit eigenerLizenz wird
/// nur der öffentliche Schlüssel des Lizenzdienstes gegen den des Tests getauscht.
/// </summary>
internal sealed class TestApp : WebApplicationFactory<Program>
{
    /// <summary>
    /// One key pair per test run, shared by all TestApp instances, signs every license key the
    /// tests create.
    /// </summary>
    public static readonly ECDsa TestSchluessel = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly bool _eigeneLizenz;
    private readonly Dictionary<string, string?> _einstellungen;

    public TestApp(bool eigeneLizenz = true, string? datenHome = null, Dictionary<string, string?>? einstellungen = null)
    {
        _eigeneLizenz = eigeneLizenz;
        _einstellungen = einstellungen ?? new();
        DatenHome = datenHome ?? Directory.CreateTempSubdirectory("leihe-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DatenHome);
        // Deletes LeihManager-Datenordner.txt next to the test binaries before each app starts;
        // File.Delete does nothing when the file is absent.
        File.Delete(Path.Combine(AppContext.BaseDirectory, "LeihManager-Datenordner.txt"));
    }

    public string DatenHome { get; }
    public string DatenOrdner => Path.Combine(DatenHome, "LeihManager");
    /// <summary>
    /// Settable so tests can jump the license clock. The replacement LicenseService reads it
    /// through a delegate each time it asks for today.
    /// </summary>
    public DateTime Heute { get; set; } = DateTime.Today;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Each given setting is applied to the host before any service replacement.
        foreach (var (schluessel, wert) in _einstellungen) builder.UseSetting(schluessel, wert);
        if (!_eigeneLizenz) return;
        string oeffentlich = Convert.ToBase64String(TestSchluessel.ExportSubjectPublicKeyInfo());
        // Registered after the app's own services, so this singleton is the LicenseService that
        // gets resolved; it shares the app's SupportAccessService.
        builder.ConfigureServices(services => services.AddSingleton(sp =>
            new LicenseService(DatenOrdner, sp.GetRequiredService<SupportAccessService>(), oeffentlich, () => Heute)));
    }

    /// <summary>
    /// Without an explicit id, the key is bound to this installation's id from
    /// SupportAccessService.
    /// </summary>
    public string Schluessel(DateTime bis, string? installationsId = null) =>
        LicenseKeyFormat.Create(TestSchluessel, installationsId ?? Services.GetRequiredService<SupportAccessService>().GetInstallationId(), bis);

    public async Task<HttpResponseMessage> AktiviereAsync(HttpClient client, DateTime bis) =>
        await client.PostAsJsonAsync("/api/lizenz", new { schluessel = Schluessel(bis) });

    /// <summary>Lizenziert, legt das Konto an und meldet an; gibt den Verwaltungscode zurück.</summary>
    public async Task<(HttpClient Client, string Verwaltungscode)> AngemeldetAsync()
    {
        var client = CreateClient();
        (await AktiviereAsync(client, Heute.AddYears(1))).EnsureSuccessStatusCode();
        var antwort = await client.PostAsJsonAsync("/api/auth/registrieren", new { benutzername = "admin", passwort = "geheim123" });
        antwort.EnsureSuccessStatusCode();
        var code = (await antwort.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("verwaltungscode").GetString()!;
        return (client, code);
    }

    /// <summary>
    /// Each call gets a new scope and AppDbContext, and SaveChanges runs after the lambda, so its
    /// changes persist even when the lambda does not save.
    /// </summary>
    public T MitDb<T>(Func<AppDbContext, T> aktion)
    {
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var ergebnis = aktion(db);
        db.SaveChanges();
        return ergebnis;
    }
}
