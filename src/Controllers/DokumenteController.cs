/*
 * Serves the uploadable documents of a fixed set of document types, with one database row per type
 * that points to a file kept by FileStorageService or holds the bytes itself in Datei. GetAll
 * lists every known type with its upload state. Upload and SetVersion create the row on first use,
 * inside a serializable transaction. Upload writes the new file before saving the row, deletes
 * that file again if the save fails, and removes the previous file only after the commit. Download
 * prefers the stored file and falls back to the Datei bytes.
 */
using LeiheVerwaltung.Data;
using LeiheVerwaltung.Models;
using LeiheVerwaltung.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace LeiheVerwaltung.Controllers;

/// <summary>
/// Verwaltet Nutzungsbedingungen, Vertragsvorlage und Rückgabeschein-Vorlage.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class DokumenteController : ControllerBase
{
    private readonly AppDbContext _db;
    private readonly FileStorageService _fileStorage;

    public DokumenteController(AppDbContext db, FileStorageService fileStorage)
    {
        _db = db;
        _fileStorage = fileStorage;
    }

    /// <summary>Bekannte Dokumenttypen, die pro Bereich verwendet werden.</summary>
    private static readonly Dictionary<string, string> BekannteTypen = new()
    {
        // Bereiche
        ["NutzungsbedingungenIPad"]  = "Nutzungsbedingungen iPad",

        // Beifuegbare Dokumente (Druckfassung / Archiv)
        ["Vertragsvorlage"]          = "Vertrag (Druckfassung / Archiv)",
        ["RueckgabescheinIPad"]      = "Rückgabeschein (Druckfassung / Archiv)",
    };

    [HttpGet]
    public async Task<IActionResult> GetAll()
    {
        // Every row is loaded and then matched to the known types in memory, so rows whose Typ is
        // not a key of BekannteTypen never appear in the result.
        var vorhandene = await _db.Dokumente.ToListAsync();

        // Gib immer alle bekannten Typen zurueck – egal ob schon hochgeladen oder nicht.
        var ergebnis = BekannteTypen.Select(kv =>
        {
            // If several rows share a Typ, the first one returned wins.
            var doc = vorhandene.FirstOrDefault(d => d.Typ == kv.Key);
            // When no row exists, doc is null, and Speicherpfad passed to Exists is null too.
            return new
            {
                typ = kv.Key,
                name = kv.Value,
                version = doc?.Version,
                dateiname = doc?.Dateiname,
                contentType = doc?.ContentType,
                hochgeladenAm = doc?.HochgeladenAm,
                istHochgeladen = (doc?.Datei is { Length: > 0 }) || _fileStorage.Exists(doc?.Speicherpfad),
            };
        });

        return Ok(ergebnis);
    }

    [HttpPost("{typ}")]
    [RequestSizeLimit(50_000_000)] // 50 MB
    public async Task<IActionResult> Upload(string typ, IFormFile datei, [FromForm] string? version)
    {
        // The lookup uses the dictionary's default, case-sensitive comparer, and name becomes the
        // display name of a newly created row.
        if (!BekannteTypen.TryGetValue(typ, out var name))
            return BadRequest("Unbekannter Dokumenttyp.");

        // The lookup and the possible insert of this type's row run in one serializable
        // transaction.
        await using var tx = await _db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);

        var dok = await _db.Dokumente.FirstOrDefaultAsync(d => d.Typ == typ);
        if (dok == null)
        {
            dok = new Dokument { Typ = typ, Name = name };
            _db.Dokumente.Add(dok);
        }

        // Kept so that after the save the code can tell whether a new file replaced the old one.
        // Without a new file both paths are equal and nothing is deleted.
        var oldPath = dok.Speicherpfad;

        // A missing or empty file leaves the stored file untouched, so a request carrying only
        // version " 2.1 " just stores "2.1".
        if (datei != null && datei.Length > 0)
        {
            // The file is written before the database save. Datei is cleared so that Download
            // serves the new path instead of older bytes.
            dok.Speicherpfad = await _fileStorage.SaveDokumentAsync(typ, datei);
            dok.Datei = null;
            dok.Dateiname = datei.FileName;
            dok.ContentType = datei.ContentType;
            // Local server time, not UTC.
            dok.HochgeladenAm = DateTime.Now;
        }

        // Version ist optional – leere Eingabe bedeutet "Version unbekannt". Aendert man
        // nur die Version (ohne neue Datei), bleibt die bestehende Datei erhalten.
        if (version != null)
        {
            // A null version means the field was not sent and keeps the stored value. This differs
            // from SetVersion, where null clears it.
            dok.Version = version.Trim();
        }

        try
        {
            await _db.SaveChangesAsync();
            await tx.CommitAsync();
        }
        catch
        {
            // DB-Speicher fehlgeschlagen: die soeben geschriebene neue Datei ist
            // verwaist (DB zeigt weiter auf den alten Pfad). Datei wieder entfernen.
            if (dok.Speicherpfad != oldPath)
            {
                // This runs only when this request wrote a new file.
                _fileStorage.DeleteIfExists(dok.Speicherpfad);
            }
            throw;
        }

        // Erst nach erfolgreichem Commit die alte Datei entfernen.
        if (dok.Speicherpfad != oldPath)
        {
            _fileStorage.DeleteIfExists(oldPath);
        }

        // Unlike GetAll, the response carries no istHochgeladen flag.
        return Ok(new
        {
            typ = dok.Typ,
            name = dok.Name,
            version = dok.Version,
            dateiname = dok.Dateiname,
            contentType = dok.ContentType,
            hochgeladenAm = dok.HochgeladenAm,
        });
    }

    /// <summary>
    /// Eingabe fuer das Aktualisieren nur der Versionsangabe eines Dokuments – ohne Neu-Upload.
    /// </summary>
    public record VersionInput(string? Version);

    [HttpPut("{typ}/version")]
    public async Task<IActionResult> SetVersion(string typ, [FromBody] VersionInput input)
    {
        if (!BekannteTypen.TryGetValue(typ, out var name))
            return BadRequest("Unbekannter Dokumenttyp.");

        await using var tx = await _db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);

        var dok = await _db.Dokumente.FirstOrDefaultAsync(d => d.Typ == typ);
        if (dok == null)
        {
            // A row created here has no file, so GetAll reports it as not uploaded and Download
            // answers 404.
            dok = new Dokument { Typ = typ, Name = name };
            _db.Dokumente.Add(dok);
        }

        // A null or absent Version clears the stored version.
        dok.Version = input.Version?.Trim();
        await _db.SaveChangesAsync();
        await tx.CommitAsync();

        return Ok(new
        {
            typ = dok.Typ,
            name = dok.Name,
            version = dok.Version,
        });
    }

    [HttpGet("{typ}/download")]
    public async Task<IActionResult> Download(string typ)
    {
        // There is no BekannteTypen check here, so any typ that has a row is served.
        var dok = await _db.Dokumente.FirstOrDefaultAsync(d => d.Typ == typ);
        if (dok == null)
            return NotFound("Fuer diesen Dokumenttyp wurde noch keine Datei hochgeladen.");

        // A file on disk takes precedence over bytes stored in Datei.
        if (!string.IsNullOrWhiteSpace(dok.Speicherpfad) && _fileStorage.Exists(dok.Speicherpfad))
        {
            return File(
                _fileStorage.OpenRead(dok.Speicherpfad),
                dok.ContentType ?? "application/octet-stream",
                dok.Dateiname ?? $"{typ}.bin"
            );
        }

        if (dok.Datei == null || dok.Datei.Length == 0)
            return NotFound("Fuer diesen Dokumenttyp wurde noch keine Datei hochgeladen.");

        return File(dok.Datei, dok.ContentType ?? "application/octet-stream", dok.Dateiname ?? $"{typ}.bin");
    }
}
