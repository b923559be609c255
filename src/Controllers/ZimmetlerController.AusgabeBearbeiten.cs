/*
 * Updates the issue details of an existing loan record through one POST endpoint, and declares a
 * record type for return data. The endpoint opens a serializable transaction and checks the admin
 * code. It then loads the record, validates the new issue date and checks for overlaps on the same
 * device. Next it snapshots the old values, overwrites them, saves, writes an audit entry and
 * commits.
 */
using System.Data;
using LeiheVerwaltung.Data;
using LeiheVerwaltung.Models;
using LeiheVerwaltung.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace LeiheVerwaltung.Controllers;

public partial class ZimmetlerController : ControllerBase
{
    /// <summary>
    /// Return data: date, free-text description and notes, an open flag, and three boolean groups
    /// per accessory (complete, damaged, missing), plus two optional strings that default to null.
    /// </summary>
    public record RueckgabeBearbeitenDto(
        DateTime IadeTarihi,
        string? RueckgabeBeschreibung,
        string? RueckgabeNotlar,
        bool RueckgabeOffen,
        bool RueckgabeHuelleVollstaendig,
        bool RueckgabeTastaturVollstaendig,
        bool RueckgabeTastaturLadekabelVollstaendig,
        bool RueckgabeLadekabelVollstaendig,
        bool RueckgabeNetzteilVollstaendig,
        bool RueckgabeStiftVollstaendig,
        bool RueckgabeStiftLadekabelVollstaendig,
        bool RueckgabePanzerglasVollstaendig,
        bool RueckgabeHuelleSchaden,
        bool RueckgabeTastaturSchaden,
        bool RueckgabeTastaturLadekabelSchaden,
        bool RueckgabeLadekabelSchaden,
        bool RueckgabeNetzteilSchaden,
        bool RueckgabeStiftSchaden,
        bool RueckgabeStiftLadekabelSchaden,
        bool RueckgabePanzerglasSchaden,
        bool RueckgabeHuelleFehlt,
        bool RueckgabeTastaturFehlt,
        bool RueckgabeTastaturLadekabelFehlt,
        bool RueckgabeLadekabelFehlt,
        bool RueckgabeNetzteilFehlt,
        bool RueckgabeStiftFehlt,
        bool RueckgabeStiftLadekabelFehlt,
        bool RueckgabePanzerglasFehlt,
        string? TabletDurumNachRueckgabe = null,
        string? GemeldetNotiz = null);

    /// <summary>
    /// Possible responses are 403, 404, 400, 409 and 204 with no body.
    /// </summary>
    [HttpPost("{id}/ausgabe-bearbeiten")]
    public async Task<IActionResult> AusgabeBearbeiten(int id, [FromBody] AusgabeBearbeitenDto dto)
    {
        // The transaction starts before any check, so the overlap test and the update run in one
        // serializable unit. Every early return leaves it uncommitted, and `await using` disposes
        // it.
        await using var tx = await _db.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        if (!await VerwaltungscodeGuard.IstGueltigAsync(HttpContext, _db)) return StatusCode(403, "Verwaltungscode erforderlich oder falsch.");
        var z = await _db.Zimmetler.FindAsync(id);
        if (z == null) return NotFound();
        // The default date is rejected, and only date parts are compared. With a return on 10.03,
        // an issue date of 11.03 fails and 10.03 passes.
        if (dto.ZimmetTarihi == default || dto.ZimmetTarihi.Date > DateTime.Today || (z.IadeTarihi != null && dto.ZimmetTarihi.Date > z.IadeTarihi.Value.Date))
            return BadRequest("Das Ausgabedatum darf weder in der Zukunft noch nach der Rückgabe liegen.");
        if (await UeberschneidetSichAsync(z.TabletId, id, dto.ZimmetTarihi, z.IadeTarihi))
            return Conflict("Das Ausgabedatum überschneidet sich mit einer anderen Ausgabe desselben Geräts.");
        // Old values are captured before being overwritten so the audit entry can record them.
        var alt = $"Datum:{z.ZimmetTarihi:dd.MM.yyyy}|Zustand:{z.Gerätezustand}|Hülle:{z.HatHuelle}|Tastatur:{z.HatTastatur}|TastaturLadekabel:{z.HatTastaturLadekabel}|Ladekabel:{z.HatLadekabel}|Netzteil:{z.HatNetzteil}|Stift:{z.HatStift}|StiftLadekabel:{z.HatStiftLadekabel}";
        z.ZimmetTarihi = dto.ZimmetTarihi;
        z.Gerätezustand = dto.Gerätezustand;
        z.Notlar = dto.Notlar;
        z.HatHuelle = dto.HatHuelle;
        z.HatTastatur = dto.HatTastatur;
        z.HatTastaturLadekabel = dto.HatTastaturLadekabel;
        z.HatLadekabel = dto.HatLadekabel;
        z.HatNetzteil = dto.HatNetzteil;
        z.HatStift = dto.HatStift;
        z.HatStiftLadekabel = dto.HatStiftLadekabel;
        z.HatPanzerglas = dto.HatPanzerglas;
        // The commit follows the audit call. If logging throws, the saved changes are never
        // committed.
        await _db.SaveChangesAsync();
        await _auditService.LogAsync("Ausgabe bearbeitet", "Zimmet", id, $"Alt: {alt}");
        await tx.CommitAsync();
        return NoContent();
    }

}
