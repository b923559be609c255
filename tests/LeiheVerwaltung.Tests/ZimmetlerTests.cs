/*
 * Tests the Zimmet endpoints end to end: creating one for a tablet and a Kullanici, listing,
 * editing the issue, returning, editing the return, and generating Word contracts and return
 * slips. Tablets and people are inserted straight into the database. Changes after creation go
 * through POST requests that carry the Verwaltungscode in an X-Verwaltungscode header. Rejected
 * cases cover unusable tablets, departed people, occupied tablets, dates in the future or
 * overlapping another Zimmet, and missing or wrong codes. The last tests check how a return
 * changes a tablet's Durum, its problem history and a person's AbgangsDatum.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using LeiheVerwaltung.Models;
using Microsoft.EntityFrameworkCore;

namespace LeiheVerwaltung.Tests;

public class ZimmetlerTests
{
    /// <summary>
    /// Inserts an Apple iPad with the given SeriNo, lets the caller adjust it before saving, and
    /// returns the generated Id.
    /// </summary>
    private static int Tablet(TestApp app, string seriNo, Action<Tablet>? anpassen = null) => app.MitDb(db =>
    {
        var t = new Tablet { SeriNo = seriNo, Marka = "Apple", Model = "iPad" };
        anpassen?.Invoke(t);
        db.Tabletler.Add(t);
        db.SaveChanges();
        return t.Id;
    });

    /// <summary>
    /// Inserts a Kullanici in class 7a, lets the caller change fields such as Klasse or
    /// AbgangsDatum, and returns the generated Id.
    /// </summary>
    private static int Person(TestApp app, string name, Action<Kullanici>? anpassen = null) => app.MitDb(db =>
    {
        var k = new Kullanici { AdSoyad = name, Klasse = "7a" };
        anpassen?.Invoke(k);
        db.Kullanicilar.Add(k);
        db.SaveChanges();
        return k.Id;
    });

    /// <summary>
    /// Creates a Zimmet with case and pen flags set. Without a date, DateTime's default value is
    /// sent. The test fails unless the answer is 200, and the new zimmetId is read from the JSON
    /// answer.
    /// </summary>
    private static async Task<int> AusgebenAsync(HttpClient client, int tabletId, int personId, DateTime? datum = null)
    {
        var antwort = await client.PostAsJsonAsync("/api/zimmetler",
            new { tabletId, kullaniciId = personId, zimmetTarihi = datum ?? default, hatHuelle = true, hatStift = true });
        Assert.Equal(HttpStatusCode.OK, antwort.StatusCode);
        return (await antwort.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("zimmetId").GetInt32();
    }

    /// <summary>
    /// A null code sends the header with an empty value instead of leaving the header out.
    /// </summary>
    private static HttpRequestMessage MitCode(string url, object inhalt, string? code) =>
        new(HttpMethod.Post, url) { Content = JsonContent.Create(inhalt), Headers = { { "X-Verwaltungscode", code ?? "" } } };

    /// <summary>
    /// A .docx file is a zip archive. Its body text lives in word/document.xml, which is returned
    /// for text searches after checking the status and the Word content type.
    /// </summary>
    private static async Task<string> DocumentXmlAsync(HttpResponseMessage antwort)
    {
        Assert.Equal(HttpStatusCode.OK, antwort.StatusCode);
        Assert.Equal("application/vnd.openxmlformats-officedocument.wordprocessingml.document", antwort.Content.Headers.ContentType?.MediaType);
        using var zip = new ZipArchive(new MemoryStream(await antwort.Content.ReadAsByteArrayAsync()));
        using var leser = new StreamReader(zip.GetEntry("word/document.xml")!.Open());
        return await leser.ReadToEndAsync();
    }

    [Fact]
    public async Task Ausgabe_ErstelltVertragMitNummerUndDokument()
    {
        using var app = new TestApp();
        var (client, _) = await app.AngemeldetAsync();
        int tabletId = Tablet(app, "SN-100");
        int personId = Person(app, "Erika Muster");

        int zimmetId = await AusgebenAsync(client, tabletId, personId);

        string xml = await DocumentXmlAsync(await client.GetAsync($"/api/zimmetler/{zimmetId}/vertrag"));
        Assert.Contains("Erika Muster", xml);
        Assert.Contains("SN-100", xml);
        // The contract number has the form year-0001, the first number of the current year in a
        // fresh database.
        Assert.Contains($"{DateTime.Today.Year}-0001", xml);
        // No template placeholder such as {{TRAEGER_NAME}} may remain after filling.
        Assert.DoesNotContain("{{TRAEGER_NAME}}", xml);
        // Creating the Zimmet switches the tablet's Durum to Ausgegeben, and an unknown id gets
        // 404 for its contract.
        Assert.Equal("Ausgegeben", app.MitDb(db => db.Tabletler.Find(tabletId)!.Durum));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/zimmetler/999/vertrag")).StatusCode);
    }

    [Fact]
    public async Task Neustart_BehaeltVertragsdokumentUndNummerAuchMitAlterHtmlSpalte()
    {
        string datenHome;
        int zimmetId;
        using (var app = new TestApp())
        {
            datenHome = app.DatenHome;
            var (client, _) = await app.AngemeldetAsync();
            zimmetId = await AusgebenAsync(client, Tablet(app, "SN-150"), Person(app, "Paul Neu"));
            // Adds an extra HtmlInhalt column to Vertraege before the restart; the contract must
            // still load and keep its number afterwards.
            app.MitDb(db => db.Database.ExecuteSqlRaw("ALTER TABLE Vertraege ADD COLUMN HtmlInhalt TEXT NULL;"));
        }

        // A second app on the same data home; login uses the credentials registered by the first
        // app.
        using var neu = new TestApp(datenHome: datenHome);
        var neuClient = neu.CreateClient();
        (await neuClient.PostAsJsonAsync("/api/auth/login", new { benutzername = "admin", passwort = "geheim123" })).EnsureSuccessStatusCode();

        Assert.Contains("Paul Neu", await DocumentXmlAsync(await neuClient.GetAsync($"/api/zimmetler/{zimmetId}/vertrag")));
        Assert.Equal($"{DateTime.Today.Year}-0001", neu.MitDb(db => db.Vertraege.Single().Vertragsnummer));
    }

    [Fact]
    public async Task Liste_ZeigtAusgabenMitGeraetUndPerson()
    {
        using var app = new TestApp();
        var (client, _) = await app.AngemeldetAsync();
        await AusgebenAsync(client, Tablet(app, "SN-200"), Person(app, "Max Liste"));

        var liste = await client.GetFromJsonAsync<JsonElement>("/api/zimmetler");

        // The list holds exactly one entry, with the tablet and the Kullanici nested as objects.
        var eintrag = Assert.Single(liste.EnumerateArray());
        Assert.Equal("SN-200", eintrag.GetProperty("tablet").GetProperty("seriNo").GetString());
        Assert.Equal("Max Liste", eintrag.GetProperty("kullanici").GetProperty("adSoyad").GetString());
    }

    [Fact]
    public async Task AusgabeBearbeiten_AendertDatumUndZubehoer()
    {
        using var app = new TestApp();
        var (client, code) = await app.AngemeldetAsync();
        int zimmetId = await AusgebenAsync(client, Tablet(app, "SN-300"), Person(app, "Anna"));

        // Only some fields are sent: HatTastatur becomes true while HatHuelle, true at creation,
        // ends false. This shows that omitted flags are reset rather than kept.
        var antwort = await client.SendAsync(MitCode($"/api/zimmetler/{zimmetId}/ausgabe-bearbeiten",
            new { zimmetTarihi = DateTime.Today.AddDays(-3), hatTastatur = true, notlar = "neu" }, code));

        Assert.Equal(HttpStatusCode.NoContent, antwort.StatusCode);
        var z = app.MitDb(db => db.Zimmetler.Find(zimmetId)!);
        Assert.Equal(DateTime.Today.AddDays(-3), z.ZimmetTarihi);
        Assert.True(z.HatTastatur);
        Assert.False(z.HatHuelle);
        // The edit is written to the audit log under the Zimmet's id.
        Assert.True(app.MitDb(db => db.AuditLog.Any(a => a.Aktion == "Ausgabe bearbeitet" && a.EntitaetId == zimmetId)));
    }

    [Fact]
    public async Task Rueckgabe_BeendetAusgabeUndStelltGeraetInsLager()
    {
        using var app = new TestApp();
        var (client, code) = await app.AngemeldetAsync();
        int tabletId = Tablet(app, "SN-400");
        int zimmetId = await AusgebenAsync(client, tabletId, Person(app, "Ben"), DateTime.Today.AddDays(-5));

        // Returns with accessory flags while leaving out any return date.
        var antwort = await client.SendAsync(MitCode($"/api/zimmetler/{zimmetId}/rueckgabe",
            new { rueckgabeHuelleVollstaendig = true, rueckgabeStiftFehlt = true }, code));

        Assert.Equal(HttpStatusCode.NoContent, antwort.StatusCode);
        var z = app.MitDb(db => db.Zimmetler.Include(x => x.Tablet).First(x => x.Id == zimmetId));
        Assert.False(z.Aktif);
        // Without iadeTarihi the return uses today's date, the Zimmet goes inactive, the missing
        // pen is recorded, and the tablet goes back to Im Lager.
        Assert.Equal(DateTime.Today, z.IadeTarihi!.Value.Date);
        Assert.True(z.RueckgabeStiftFehlt);
        Assert.Equal("Im Lager", z.Tablet!.Durum);
    }

    [Fact]
    public async Task RueckgabeBearbeiten_AendertErfassteRueckgabe()
    {
        using var app = new TestApp();
        var (client, code) = await app.AngemeldetAsync();
        int zimmetId = await AusgebenAsync(client, Tablet(app, "SN-500"), Person(app, "Cem"), DateTime.Today.AddDays(-10));
        (await client.SendAsync(MitCode($"/api/zimmetler/{zimmetId}/rueckgabe", new { }, code))).EnsureSuccessStatusCode();

        // Edits the return done earlier today, moving its date to two days ago and adding a
        // description and case damage.
        var antwort = await client.SendAsync(MitCode($"/api/zimmetler/{zimmetId}/rueckgabe-bearbeiten",
            new { iadeTarihi = DateTime.Today.AddDays(-2), rueckgabeBeschreibung = "Kratzer", rueckgabeHuelleSchaden = true }, code));

        Assert.Equal(HttpStatusCode.NoContent, antwort.StatusCode);
        var z = app.MitDb(db => db.Zimmetler.Find(zimmetId)!);
        Assert.Equal(DateTime.Today.AddDays(-2), z.IadeTarihi);
        Assert.Equal("Kratzer", z.RueckgabeBeschreibung);
        Assert.True(z.RueckgabeHuelleSchaden);
    }

    [Fact]
    public async Task Rueckgabeschein_WirdAusVorlageErstellt()
    {
        using var app = new TestApp();
        var (client, code) = await app.AngemeldetAsync();
        int zimmetId = await AusgebenAsync(client, Tablet(app, "SN-600"), Person(app, "Dora Schein"));
        (await client.SendAsync(MitCode($"/api/zimmetler/{zimmetId}/rueckgabe",
            new { rueckgabeBeschreibung = "Display gesprungen" }, code))).EnsureSuccessStatusCode();

        // The return slip comes from a Word template filled with the person, the return
        // description and today's date.
        string xml = await DocumentXmlAsync(await client.GetAsync($"/api/zimmetler/{zimmetId}/rueckgabeschein"));

        Assert.Contains("Dora Schein", xml);
        Assert.Contains("Display gesprungen", xml);
        // The date is written in dd.MM.yyyy format, and an unknown id gets 404.
        Assert.Contains(DateTime.Today.ToString("dd.MM.yyyy"), xml);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/zimmetler/999/rueckgabeschein")).StatusCode);
    }

    [Fact]
    public async Task Ausgabe_WirdInUnzulaessigenFaellenAbgelehnt()
    {
        using var app = new TestApp();
        var (client, _) = await app.AngemeldetAsync();
        int schueler = Person(app, "Eva");
        // Posts a new Zimmet, requires 409, and checks that the message contains the expected
        // text.
        async Task Abgelehnt(int tabletId, int personId, string text)
        {
            var antwort = await client.PostAsJsonAsync("/api/zimmetler", new { tabletId, kullaniciId = personId });
            Assert.Equal(HttpStatusCode.Conflict, antwort.StatusCode);
            Assert.Contains(text, await antwort.Content.ReadAsStringAsync());
        }

        // Each case uses a fresh tablet so only one rule applies: Durum Abgeschrieben, an open
        // ProblemStatus, Nutzungstyp Lehrkraft, a person whose AbgangsDatum is today, or a tablet
        // already held by an active Zimmet.
        await Abgelehnt(Tablet(app, "A", t => t.Durum = "Abgeschrieben"), schueler, "Abgeschriebene");
        await Abgelehnt(Tablet(app, "B", t => t.ProblemStatus = "Gemeldet"), schueler, "ungeklärtes Problem");
        await Abgelehnt(Tablet(app, "C", t => t.Nutzungstyp = "Lehrkraft"), schueler, "Lehrkraft-Tablet");
        await Abgelehnt(Tablet(app, "D"), Person(app, "Fritz", k => k.AbgangsDatum = DateTime.Today), "ausgetreten");
        int belegt = Tablet(app, "E");
        await AusgebenAsync(client, belegt, schueler);
        await Abgelehnt(belegt, Person(app, "Gina"), "bereits eine aktive Ausgabe");
        // Only the one valid Zimmet was stored, so no rejected attempt left a row behind.
        Assert.Equal(1, app.MitDb(db => db.Zimmetler.Count()));
    }

    [Fact]
    public async Task Aenderungen_OhneOderMitFalschemVerwaltungscode403()
    {
        using var app = new TestApp();
        var (client, code) = await app.AngemeldetAsync();
        int zimmetId = await AusgebenAsync(client, Tablet(app, "SN-700"), Person(app, "Hans"));

        // Tries each of the three change endpoints with no code and with a wrong code; every
        // attempt must answer 403.
        foreach (var falsch in new[] { null, "FALSCH-CODE" })
        {
            var bearbeiten = await client.SendAsync(MitCode($"/api/zimmetler/{zimmetId}/ausgabe-bearbeiten",
                new { zimmetTarihi = DateTime.Today }, falsch));
            Assert.Equal(HttpStatusCode.Forbidden, bearbeiten.StatusCode);
            var rueckgabe = await client.SendAsync(MitCode($"/api/zimmetler/{zimmetId}/rueckgabe", new { }, falsch));
            Assert.Equal(HttpStatusCode.Forbidden, rueckgabe.StatusCode);
            var rueckBearb = await client.SendAsync(MitCode($"/api/zimmetler/{zimmetId}/rueckgabe-bearbeiten",
                new { iadeTarihi = DateTime.Today }, falsch));
            Assert.Equal(HttpStatusCode.Forbidden, rueckBearb.StatusCode);
        }
        // The Zimmet is still active, so the refused return changed nothing.
        Assert.True(app.MitDb(db => db.Zimmetler.Find(zimmetId)!.Aktif));
    }

    [Fact]
    public async Task Datumsangaben_ZukunftUndUeberschneidungAbgelehnt()
    {
        using var app = new TestApp();
        var (client, code) = await app.AngemeldetAsync();
        int tabletId = Tablet(app, "SN-800");
        // Timeline: the first Zimmet runs from day -20 and is returned on day -10.
        int erste = await AusgebenAsync(client, tabletId, Person(app, "Ida"), DateTime.Today.AddDays(-20));
        (await client.SendAsync(MitCode($"/api/zimmetler/{erste}/rueckgabe",
            new { iadeTarihi = DateTime.Today.AddDays(-10) }, code))).EnsureSuccessStatusCode();

        // Creating with tomorrow's date is 400, and creating on day -15, inside the first Zimmet's
        // span, is 400 as well.
        var zukunft = await client.PostAsJsonAsync("/api/zimmetler",
            new { tabletId, kullaniciId = Person(app, "Jan"), zimmetTarihi = DateTime.Today.AddDays(1) });
        Assert.Equal(HttpStatusCode.BadRequest, zukunft.StatusCode);
        var vorEnde = await client.PostAsJsonAsync("/api/zimmetler",
            new { tabletId, kullaniciId = Person(app, "Kai"), zimmetTarihi = DateTime.Today.AddDays(-15) });
        Assert.Equal(HttpStatusCode.BadRequest, vorEnde.StatusCode);

        // The second Zimmet starts on day -10, the first one's return day, which is accepted.
        int zweite = await AusgebenAsync(client, tabletId, Person(app, "Lea"), DateTime.Today.AddDays(-10));
        // Moving the second start to day -12 would overlap the first Zimmet's span from day -20 to
        // day -10, so it gets 409.
        var ueberschneidung = await client.SendAsync(MitCode($"/api/zimmetler/{zweite}/ausgabe-bearbeiten",
            new { zimmetTarihi = DateTime.Today.AddDays(-12) }, code));
        Assert.Equal(HttpStatusCode.Conflict, ueberschneidung.StatusCode);
        // Moving the first return to day -5 would reach into the second Zimmet, which starts on
        // day -10, so it also gets 409.
        var rueckSpaeter = await client.SendAsync(MitCode($"/api/zimmetler/{erste}/rueckgabe-bearbeiten",
            new { iadeTarihi = DateTime.Today.AddDays(-5) }, code));
        Assert.Equal(HttpStatusCode.Conflict, rueckSpaeter.StatusCode);
        // A future issue date is 400 when editing, just as it is on creation.
        var ausgabeZukunft = await client.SendAsync(MitCode($"/api/zimmetler/{zweite}/ausgabe-bearbeiten",
            new { zimmetTarihi = DateTime.Today.AddDays(1) }, code));
        Assert.Equal(HttpStatusCode.BadRequest, ausgabeZukunft.StatusCode);
    }

    [Fact]
    public async Task Rueckgabe_GemeldetOeffnetProblemImLagerSchliesstEs()
    {
        using var app = new TestApp();
        var (client, code) = await app.AngemeldetAsync();
        int tabletId = Tablet(app, "SN-900");
        int zimmetId = await AusgebenAsync(client, tabletId, Person(app, "Mia"), DateTime.Today.AddDays(-3));

        (await client.SendAsync(MitCode($"/api/zimmetler/{zimmetId}/rueckgabe",
            new { tabletDurumNachRueckgabe = "Gemeldet", gemeldetNotiz = "Akku" }, code))).EnsureSuccessStatusCode();
        // Returning with Gemeldet opens one history entry with the note and no GeloestAm, and it
        // sets the tablet's ProblemStatus.
        var offen = app.MitDb(db => db.TabletGemeldetVerlauf.Single(v => v.TabletId == tabletId));
        Assert.Null(offen.GeloestAm);
        Assert.Equal("Akku", offen.Notiz);
        Assert.Equal("Gemeldet", app.MitDb(db => db.Tabletler.Find(tabletId)!.ProblemStatus));

        (await client.SendAsync(MitCode($"/api/zimmetler/{zimmetId}/rueckgabe-bearbeiten",
            new { iadeTarihi = DateTime.Today, tabletDurumNachRueckgabe = "Im Lager" }, code))).EnsureSuccessStatusCode();
        // Editing the return to Im Lager closes that same entry, records NachDurum, clears
        // ProblemStatus and sets Durum.
        var geloest = app.MitDb(db => db.TabletGemeldetVerlauf.Single(v => v.TabletId == tabletId));
        Assert.NotNull(geloest.GeloestAm);
        Assert.Equal("Im Lager", geloest.NachDurum);
        var tablet = app.MitDb(db => db.Tabletler.Find(tabletId)!);
        Assert.Null(tablet.ProblemStatus);
        Assert.Equal("Im Lager", tablet.Durum);
    }

    [Fact]
    public async Task Rueckgabe_SetztAbgangsdatumNichtVorDieLetzteRueckgabe()
    {
        using var app = new TestApp();
        var (client, code) = await app.AngemeldetAsync();
        // Class 10b exists. Nora belongs to it, while Olaf has no class and gets his own date.
        app.MitDb(db => db.Schulklassen.Add(new Schulklasse { Name = "10b" }));
        int klassenSchueler = Person(app, "Nora", k => k.Klasse = "10b");
        int eigenesDatum = Person(app, "Olaf", k => k.Klasse = null);
        int z1 = await AusgebenAsync(client, Tablet(app, "K1"), klassenSchueler, DateTime.Today.AddDays(-20));
        int z2 = await AusgebenAsync(client, Tablet(app, "K2"), eigenesDatum, DateTime.Today.AddDays(-20));
        // After both issues on day -20, the class gets AbgangsDatum day -10 and Olaf gets day -5,
        // both earlier than the returns made today.
        app.MitDb(db =>
        {
            db.Schulklassen.Single(s => s.Name == "10b").AbgangsDatum = DateTime.Today.AddDays(-10);
            db.Kullanicilar.Find(eigenesDatum)!.AbgangsDatum = DateTime.Today.AddDays(-5);
            return 0;
        });

        // Both Zimmets are returned today.
        foreach (var id in new[] { z1, z2 })
            (await client.SendAsync(MitCode($"/api/zimmetler/{id}/rueckgabe", new { }, code))).EnsureSuccessStatusCode();

        // Both AbgangsDatum values move up to today's return instead of staying before it. Nora's
        // flags mark her date as coming from the class and from the return, and Olaf's own day -5
        // is kept in EigenesAbgangsDatum.
        var nora = app.MitDb(db => db.Kullanicilar.Find(klassenSchueler)!);
        Assert.Equal(DateTime.Today, nora.AbgangsDatum);
        Assert.True(nora.AbgangsDatumVonKlasse);
        Assert.True(nora.AbgangsDatumVonRueckgabe);
        var olaf = app.MitDb(db => db.Kullanicilar.Find(eigenesDatum)!);
        Assert.Equal(DateTime.Today, olaf.AbgangsDatum);
        Assert.Equal(DateTime.Today.AddDays(-5), olaf.EigenesAbgangsDatum);
    }
}
