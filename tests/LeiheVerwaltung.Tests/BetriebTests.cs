/*
 * Tests the app's operational services end to end. Backups zip the encrypted database together
 * with the Uploads tree, and the shutdown endpoint takes a backup before it stops the host. The
 * retention sweep deletes departed records unless something still references them, and the update
 * check compares a served version string. Each test builds a TestApp with its own data folder and
 * reaches services through its service provider or HTTP client. The private helpers open a
 * database file with a chosen SQLite password and extract the database from a backup zip, so an
 * encrypted copy can be checked both with and without its key.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LeiheVerwaltung.Models;
using LeiheVerwaltung.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace LeiheVerwaltung.Tests;

public class BetriebTests
{
    /// <summary>
    /// Passes the .dbkey path in this test's data folder to Program.LadeOderErstelleDB_Key and uses
    /// the result as the password when opening the extracted backup copy.
    /// </summary>
    private static string DbSchluessel(TestApp app) => Program.LadeOderErstelleDB_Key(Path.Combine(app.DatenOrdner, ".dbkey"));

    private static long ZaehleTablets(string dbDatei, string? passwort)
    {
        // Pooling is off so no pooled connection keeps the extracted file open after disposal. A
        // wrong or null password makes opening or querying throw SqliteException, which the backup
        // test relies on.
        var csb = new SqliteConnectionStringBuilder { DataSource = dbDatei, Password = passwort, Pooling = false };
        using var conn = new SqliteConnection(csb.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM Tabletler;";
        // SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long.
        return (long)cmd.ExecuteScalar()!;
    }

    private static string EntpackeDatenbank(string zipPfad)
    {
        // Extracts the entry next to the zip as entpackt.db and overwrites any earlier extraction.
        // LeiheVerwaltung.db is the entry name under which the backup stores the database.
        string ziel = Path.Combine(Path.GetDirectoryName(zipPfad)!, "entpackt.db");
        using var zip = ZipFile.OpenRead(zipPfad);
        zip.GetEntry("LeiheVerwaltung.db")!.ExtractToFile(ziel, overwrite: true);
        return ziel;
    }

    [Fact]
    public void Sicherung_EnthaeltVerschluesselteDatenbankUndUploads()
    {
        using var app = new TestApp();
        // MitDb calls SaveChanges after the lambda, so the tablet is committed before the backup
        // runs.
        app.MitDb(db => db.Tabletler.Add(new Tablet { SeriNo = "SICHER-1" }));
        // The file goes under Uploads/Dokumente, so the zip must hold it at the matching relative
        // entry path checked below.
        File.WriteAllText(Path.Combine(app.DatenOrdner, "Uploads", "Dokumente", "x.bin"), "versiegelt");

        string zipPfad = app.Services.GetRequiredService<BackupService>().TakeBackupNow();

        // With no custom folder set, the backup lands in the Sicherungen directory of the data
        // folder.
        Assert.StartsWith(Path.Combine(app.DatenOrdner, "Sicherungen"), zipPfad);
        using (var zip = ZipFile.OpenRead(zipPfad))
            Assert.NotNull(zip.GetEntry("Uploads/Dokumente/x.bin"));
        string db = EntpackeDatenbank(zipPfad);
        Assert.Equal(1, ZaehleTablets(db, DbSchluessel(app)));
        // With the key, the extracted copy yields the one tablet. Without a password it must
        // throw, which shows the copy inside the zip is still encrypted.
        Assert.Throws<SqliteException>(() => ZaehleTablets(db, null));
    }

    [Fact]
    public async Task Beenden_SichertUndStopptDenHost()
    {
        using var app = new TestApp();
        var client = app.CreateClient();
        // The ApplicationStopping token is taken before the request so it can be observed after
        // the endpoint has answered.
        var gestoppt = app.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;

        var antwort = await client.PostAsync("/api/admin/shutdown", null);

        Assert.Equal(HttpStatusCode.OK, antwort.StatusCode);
        Assert.Contains("LeihManager wurde beendet", await antwort.Content.ReadAsStringAsync());
        // Exactly one zip exists once the response has been read, so the shutdown backup is
        // complete by then.
        Assert.Single(Directory.GetFiles(Path.Combine(app.DatenOrdner, "Sicherungen"), "*.zip"));
        // Waits at most 10 seconds. The delay ends early when stopping is signalled, and
        // ContinueWith swallows that cancellation, so only the token check below decides the
        // outcome.
        await Task.Delay(TimeSpan.FromSeconds(10), gestoppt).ContinueWith(_ => { });
        Assert.True(gestoppt.IsCancellationRequested);
    }

    [Fact]
    public async Task Speicherfrist_LoeschtAbgelaufeneUndBehaeltOffeneAusgaben()
    {
        using var app = new TestApp();
        // All four records left two years ago; what keeps two of them is a reference, not their
        // date.
        var lange = DateTime.Today.AddYears(-2);
        var (weg, offen, leitung, ausgeschieden) = app.MitDb(db =>
        {
            var weg = new Kullanici { AdSoyad = "Weg", AbgangsDatum = lange };
            var offen = new Kullanici { AdSoyad = "Offen", AbgangsDatum = lange };
            var leitung = new Lehrkraft { Name = "Leitung", AbgangsDatum = lange };
            var ausgeschieden = new Lehrkraft { Name = "Ausgeschieden", AbgangsDatum = lange };
            db.AddRange(weg, offen, leitung, ausgeschieden);
            // Saved first so the generated Ids exist for the class, the Zimmet and the file record
            // added next.
            db.SaveChanges();
            // The class references leitung, which must survive; ausgeschieden has no reference and
            // is removed.
            db.Schulklassen.Add(new Schulklasse { Name = "5c", LehrkraftId = leitung.Id });
            // An active Zimmet holds offen, which keeps that person; weg has only a file record,
            // which is deleted along with it.
            db.Zimmetler.Add(new Zimmet { Tablet = new Tablet { SeriNo = "R1" }, KullaniciId = offen.Id, Aktif = true });
            db.EntitaetDateien.Add(new EntitaetDatei { KullaniciId = weg.Id, Dateiname = "a.pdf", Speicherpfad = "EntitaetDateien/a.bin" });
            return (weg.Id, offen.Id, leitung.Id, ausgeschieden.Id);
        });
        string datei = Path.Combine(app.DatenOrdner, "Uploads", "EntitaetDateien", "a.bin");
        // Writes the file behind the EntitaetDatei's Speicherpfad so that the sweep's deletion on
        // disk can be observed.
        File.WriteAllText(datei, "x");

        // The instance is taken from the registered hosted services, and its sweep is called
        // directly with today as the reference date.
        var dienst = app.Services.GetServices<IHostedService>().OfType<RetentionService>().Single();
        await dienst.BereinigeAsync(DateTime.Today);

        Assert.Null(app.MitDb(db => db.Kullanicilar.Find(weg)));
        Assert.NotNull(app.MitDb(db => db.Kullanicilar.Find(offen)));
        Assert.NotNull(app.MitDb(db => db.Lehrkraefte.Find(leitung)));
        Assert.Null(app.MitDb(db => db.Lehrkraefte.Find(ausgeschieden)));
        Assert.False(File.Exists(datei));
        Assert.Empty(app.MitDb(db => db.EntitaetDateien.ToList()));
        // The audit details count one person and one Lehrkraft removed, matching weg and
        // ausgeschieden.
        Assert.Contains("1 Personen, 1 Lehrkräfte", app.MitDb(db => db.AuditLog.Single(a => a.Aktion == "Speicherfrist-Bereinigung").Details));
    }

    [Fact]
    public async Task UpdatePruefung_MeldetNurNeuereVersion()
    {
        // Binding to port 0 lets the operating system pick a free port, which is read and released
        // for the HttpListener to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string version = "0.0.1";
        int anfragen = 0;
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        // Background server that answers every request with JSON holding the current value of
        // version. The lambda captures the local variable, so reassigning it later changes the
        // next answer.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var ctx = await server.GetContextAsync();
                byte[] inhalt = Encoding.UTF8.GetBytes($"{{\"version\":\"{version}\"}}");
                await ctx.Response.OutputStream.WriteAsync(inhalt);
                ctx.Response.Close();
                // Incremented only after the response is closed, so the count reflects finished
                // requests.
                Interlocked.Increment(ref anfragen);
            }
        });
        // Update:Url points the app's update check at the local server.
        using var app = new TestApp(einstellungen: new() { ["Update:Url"] = $"http://127.0.0.1:{port}/version.json" });
        var pruefung = app.Services.GetRequiredService<UpdateCheckService>();
        var stand = app.Services.GetRequiredService<UpdateState>();

        await pruefung.PruefeAsync(CancellationToken.None);
        // Polls up to 100 times at 100 ms intervals, about ten seconds in all, until the server
        // has counted two requests, the number this test expects after one explicit PruefeAsync
        // call. Volatile.Read sees increments made on the server thread.
        for (int i = 0; i < 100 && Volatile.Read(ref anfragen) < 2; i++) await Task.Delay(100);
        Assert.Equal(2, anfragen);
        // A served 0.0.1 leaves NeueVersion null, since that version is not newer than the running
        // app.
        Assert.Null(stand.NeueVersion);

        version = "99.1.0";
        await pruefung.PruefeAsync(CancellationToken.None);
        // Once 99.1.0 is served, the check records it as NeueVersion and stamps GeprueftAm.
        Assert.Equal("99.1.0", stand.NeueVersion);
        Assert.NotNull(stand.GeprueftAm);
    }

    [Fact]
    public void Sicherung_EntferntSicherungenJenseitsDerAufbewahrung()
    {
        using var app = new TestApp();
        var dienst = app.Services.GetRequiredService<BackupService>();
        string ordner = Path.Combine(app.DatenHome, "eigener Ordner");
        // Backups go to a custom folder with a two-year keep period.
        dienst.SetCustomFolder(ordner);
        dienst.AufbewahrungJahre = 2;
        Directory.CreateDirectory(ordner);
        string alt = Path.Combine(ordner, "LeihManager-Sicherung_alt.zip");
        string jung = Path.Combine(ordner, "LeihManager-Sicherung_jung.zip");
        string fremd = Path.Combine(ordner, "andere.zip");
        foreach (var datei in new[] { alt, jung, fremd }) File.WriteAllText(datei, "");
        // alt is one day past two years old and jung one day short of it, so pruning by the keep
        // period removes alt and keeps jung.
        File.SetLastWriteTime(alt, DateTime.Now.AddYears(-2).AddDays(-1));
        File.SetLastWriteTime(jung, DateTime.Now.AddYears(-2).AddDays(1));
        // fremd is older still but lacks the LeihManager-Sicherung_ name, and the expected result
        // keeps it.
        File.SetLastWriteTime(fremd, DateTime.Now.AddYears(-5));

        string neu = dienst.TakeBackupNow();

        // Ordering both sides compares folder contents regardless of order: fremd, jung and the
        // new backup remain.
        Assert.Equal(new[] { fremd, jung, neu }.Order(), Directory.GetFiles(ordner).Order());
        // A whitespace-only custom folder falls back to the default Sicherungen folder.
        dienst.SetCustomFolder(" ");
        Assert.Equal(Path.Combine(app.DatenOrdner, "Sicherungen"), dienst.GetBackupFolder());
    }

    [Fact]
    public void Speicherfrist_StichtagAm28Februar()
    {
        // From 28 Feb 2025 the expected cutoff is 29 Feb 2024, one day later than
        // DateTime.AddYears(-1) would give, so the end of February maps to the end of February.
        // From 29 Feb 2024 the cutoff is 28 Feb 2023, because 2023 has no 29th.
        Assert.Equal(new DateTime(2024, 2, 29), RetentionRules.Cutoff(new DateTime(2025, 2, 28), 1));
        Assert.Equal(new DateTime(2023, 2, 28), RetentionRules.Cutoff(new DateTime(2024, 2, 29), 1));
    }
}
