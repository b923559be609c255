/*
 * Drives the document endpoints over HTTP as a logged-in client: multipart upload, listing,
 * version change, download, replacement, unknown types, and migration of old content at startup.
 * The tests check the API answers and also the files under Uploads. Stored bytes must never show
 * the plaintext, while downloads must return it unchanged. The last test runs two TestApp
 * instances on one data home, so the second start finds the content the first one left behind.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using LeiheVerwaltung.Models;

namespace LeiheVerwaltung.Tests;

public class DokumenteTests
{
    /// <summary>
    /// Starts with a PDF header and contains the word Nutzungsbedingungen, which the tests search
    /// for in stored files to tell plaintext from sealed content.
    /// </summary>
    private static readonly byte[] Inhalt = Encoding.UTF8.GetBytes("%PDF-1.4 Nutzungsbedingungen fuer das iPad");

    /// <summary>
    /// Builds the form the upload endpoint reads: a file part named datei with a PDF content type
    /// and a text part named version.
    /// </summary>
    private static MultipartFormDataContent Formular(byte[] inhalt, string version) => new()
    {
        { new ByteArrayContent(inhalt) { Headers = { ContentType = new("application/pdf") } }, "datei", "bedingungen.pdf" },
        { new StringContent(version), "version" }
    };

    /// <summary>
    /// Lists the files in one subfolder of the data folder's Uploads directory.
    /// </summary>
    private static string[] Dateien(TestApp app, string ordner) =>
        Directory.GetFiles(Path.Combine(app.DatenOrdner, "Uploads", ordner));

    [Fact]
    public async Task Dokument_HochladenAuflistenVersionAendernHerunterladen()
    {
        using var app = new TestApp();
        var (client, _) = await app.AngemeldetAsync();

        var upload = await client.PostAsync("/api/dokumente/NutzungsbedingungenIPad", Formular(Inhalt, "1.0"));
        Assert.Equal(HttpStatusCode.OK, upload.StatusCode);
        var liste = await client.GetFromJsonAsync<JsonElement>("/api/dokumente");
        var eintrag = liste.EnumerateArray().Single(e => e.GetProperty("typ").GetString() == "NutzungsbedingungenIPad");
        Assert.True(eintrag.GetProperty("istHochgeladen").GetBoolean());
        Assert.Equal("1.0", eintrag.GetProperty("version").GetString());

        // The version is sent padded with spaces and comes back trimmed as 1.1.
        var version = await client.PutAsJsonAsync("/api/dokumente/NutzungsbedingungenIPad/version", new { version = " 1.1 " });
        Assert.Equal(HttpStatusCode.OK, version.StatusCode);
        Assert.Equal("1.1", (await version.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("version").GetString());

        // The download must equal the uploaded bytes, while the single stored file must not
        // contain them in readable form.
        Assert.Equal(Inhalt, await client.GetByteArrayAsync("/api/dokumente/NutzungsbedingungenIPad/download"));
        byte[] aufPlatte = File.ReadAllBytes(Assert.Single(Dateien(app, "Dokumente")));
        Assert.DoesNotContain("Nutzungsbedingungen", Encoding.UTF8.GetString(aufPlatte));

        // A second upload for the same type replaces the stored file: one file remains, and the
        // download returns the new content.
        var ersetzt = await client.PostAsync("/api/dokumente/NutzungsbedingungenIPad", Formular(Encoding.UTF8.GetBytes("neu"), "2"));
        Assert.Equal(HttpStatusCode.OK, ersetzt.StatusCode);
        Assert.Single(Dateien(app, "Dokumente"));
        Assert.Equal("neu", await client.GetStringAsync("/api/dokumente/NutzungsbedingungenIPad/download"));
    }

    [Fact]
    public async Task Dokument_UnbekannterTypAbgelehnt()
    {
        using var app = new TestApp();
        var (client, _) = await app.AngemeldetAsync();
        // An unknown type gets 400 for both upload and version change, whereas a known type that
        // has never been uploaded gets 404 on download.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/dokumente/Unbekannt", Formular(Inhalt, "1"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest,
            (await client.PutAsJsonAsync("/api/dokumente/Unbekannt/version", new { version = "1" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/dokumente/Vertragsvorlage/download")).StatusCode);
    }

    [Fact]
    public async Task Start_VersiegeltAlteKlartextdateienUndVerschiebtDatenbankinhalte()
    {
        string datenHome;
        using (var app = new TestApp())
        {
            datenHome = app.DatenHome;
            await app.AngemeldetAsync();
            // Writes a plaintext file directly and adds a Dokument row pointing to it, plus a
            // second row whose content sits in the Datei column instead of a file.
            string klartext = Path.Combine(app.DatenOrdner, "Uploads", "Dokumente", "alt.pdf");
            File.WriteAllBytes(klartext, Inhalt);
            app.MitDb(db =>
            {
                db.Dokumente.Add(new Dokument { Typ = "NutzungsbedingungenIPad", Name = "N", Speicherpfad = "Dokumente/alt.pdf" });
                db.Dokumente.Add(new Dokument { Typ = "Vertragsvorlage", Name = "V", Datei = Encoding.UTF8.GetBytes("aus der Datenbank") });
                return 0;
            });
        }

        // A second app on the same data home runs startup again, which is where the migration
        // takes place; login reuses the account registered by the first app.
        using var neu = new TestApp(datenHome: datenHome);
        var client = neu.CreateClient();
        (await client.PostAsJsonAsync("/api/auth/login", new { benutzername = "admin", passwort = "geheim123" })).EnsureSuccessStatusCode();

        byte[] versiegelt = File.ReadAllBytes(Path.Combine(neu.DatenOrdner, "Uploads", "Dokumente", "alt.pdf"));
        // After the restart the plaintext file has been sealed in place, yet it still downloads as
        // the original bytes.
        Assert.DoesNotContain("Nutzungsbedingungen", Encoding.UTF8.GetString(versiegelt));
        Assert.Equal(Inhalt, await client.GetByteArrayAsync("/api/dokumente/NutzungsbedingungenIPad/download"));
        var vorlage = neu.MitDb(db => db.Dokumente.Single(d => d.Typ == "Vertragsvorlage"));
        // The content held in the database has moved to a file under Dokumente/, and the Datei
        // column has been cleared.
        Assert.Null(vorlage.Datei);
        Assert.StartsWith("Dokumente/", vorlage.Speicherpfad);
        Assert.Equal("aus der Datenbank", await client.GetStringAsync("/api/dokumente/Vertragsvorlage/download"));
    }
}
