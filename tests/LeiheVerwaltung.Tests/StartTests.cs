/*
 * Starts the app with its own license service left in place and checks that the index page serves,
 * that the API answers 402, and that the database and its key are stored encrypted.
 */
using System.Net;
using System.Text;

namespace LeiheVerwaltung.Tests;

public class StartTests
{
    [Fact]
    public async Task Start_LegtVerschluesselteDatenbankAnUndSperrtApiOhneLizenz()
    {
        using var app = new TestApp(eigeneLizenz: false);
        var client = app.CreateClient();

        var index = await client.GetAsync("/");
        Assert.Equal(HttpStatusCode.OK, index.StatusCode);
        Assert.Contains("LeihManager", await index.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.PaymentRequired, (await client.GetAsync("/api/zimmetler")).StatusCode);

        byte[] kopf = File.ReadAllBytes(Path.Combine(app.DatenOrdner, "LeiheVerwaltung.db"))[..16];
        // A plaintext SQLite file begins with the 16-byte header "SQLite format 3\0", so any other
        // start shows the file is encrypted.
        Assert.NotEqual("SQLite format 3\0", Encoding.ASCII.GetString(kopf));
        string dbKey = File.ReadAllText(Path.Combine(app.DatenOrdner, ".dbkey"));
        Assert.False(Program.IstUnverschluesselterSchluessel(dbKey.Trim()));
    }
}
