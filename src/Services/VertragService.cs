using LeiheVerwaltung.Data;
using LeiheVerwaltung.Models;
using Microsoft.EntityFrameworkCore;

namespace LeiheVerwaltung.Services;

/// <summary>
/// Legt den Vertrag einer Ausgabe an (Vertragsnummer aus dem Jahreszähler) und erstellt auf
/// Wunsch das Vertragsdokument aus der Word-Vorlage.
/// </summary>
public class VertragService
{
    private readonly AppDbContext _db;
    private readonly WordTemplateService _vorlagen;

    public VertragService(AppDbContext db, WordTemplateService vorlagen)
    {
        _db = db;
        _vorlagen = vorlagen;
    }

    /// <summary>
    /// An existing contract is reused, so a Zimmet gets its number only once.
    /// </summary>
    public async Task<Vertrag> EnsureForZimmetAsync(int zimmetId, bool dokumentErstellen)
    {
        var vertrag = await _db.Vertraege.FirstOrDefaultAsync(v => v.ZimmetId == zimmetId);
        if (vertrag == null)
        {
            // The settings row with Id 1 must exist before any contract can be numbered.
            var einstellungen = await _db.Schuleinstellungen.FindAsync(1)
                ?? throw new InvalidOperationException("Schuleinstellungen fehlen.");
            int jahr = DateTime.Today.Year;
            // The first contract of a new year restarts the counter, so it becomes e.g. 2025-0001.
            // D4 pads to four digits, and a 10000th contract gets five.
            if (einstellungen.VertragJahr != jahr)
            {
                einstellungen.VertragJahr = jahr;
                einstellungen.VertragZaehler = 0;
            }
            // The counter change is saved in the same SaveChanges as the new contract.
            einstellungen.VertragZaehler++;
            // The version is null when no terms-of-use document exists.
            vertrag = new Vertrag
            {
                ZimmetId = zimmetId,
                Vertragsnummer = $"{jahr}-{einstellungen.VertragZaehler:D4}",
                NutzungsbedingungenVersion = await _db.Dokumente
                    .Where(d => d.Typ == "NutzungsbedingungenIPad").Select(d => d.Version).FirstOrDefaultAsync()
            };
            _db.Vertraege.Add(vertrag);
            await _db.SaveChangesAsync();
        }

        // With the flag set, the document is rebuilt on every call and overwrites the stored one,
        // even for an existing contract.
        if (dokumentErstellen)
        {
            var dokument = await _vorlagen.BuildAsync(zimmetId);
            vertrag.DocxInhalt = dokument.Inhalt;
            vertrag.DocxDateiname = dokument.Dateiname;
            vertrag.Dateiname = dokument.Dateiname;
            vertrag.AktualisiertAm = DateTime.Now;
            await _db.SaveChangesAsync();
        }
        return vertrag;
    }
}
