/*
 * Handles a POST that edits a tablet return that has already been recorded. Inside one
 * serializable transaction it checks the management code, loads the loan with its tablet and
 * validates the new return date. It may then move the borrower's departure date to follow their
 * latest return, and it overwrites every return field from the DTO. The tablet's own status
 * changes only when this is the tablet's newest loan. It then saves, writes an audit entry with
 * the old values and commits.
 */
using LeiheVerwaltung.Data;
using LeiheVerwaltung.Models;
using LeiheVerwaltung.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace LeiheVerwaltung.Controllers;

public partial class ZimmetlerController : ControllerBase
{
    [HttpPost("{id}/rueckgabe-bearbeiten")]
    public async Task<IActionResult> RueckgabeBearbeiten(int id, [FromBody] RueckgabeBearbeitenDto dto)
    {
        // Serializable isolation keeps the overlap and newer-loan checks below consistent with the
        // writes until commit. Any early return leaves the transaction uncommitted, and disposing
        // it discards it.
        await using var tx = await _db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        if (!await VerwaltungscodeGuard.IstGueltigAsync(HttpContext, _db))
            return StatusCode(403, "Verwaltungscode erforderlich oder falsch.");

        var zimmet = await _db.Zimmetler.Include(z => z.Tablet).FirstOrDefaultAsync(z => z.Id == id);
        if (zimmet == null) return NotFound();
        // Only finished loans can be edited, because an active loan has no return to change.
        if (zimmet.Aktif) return Conflict("Rückgabe noch nicht erfasst.");
        // The dates are compared by day only, so a return on the issue day is allowed: issued
        // 05.03 10:00 and returned 05.03 08:00 passes.
        if (dto.IadeTarihi.Date > DateTime.Today || dto.IadeTarihi.Date < zimmet.ZimmetTarihi.Date)
            return BadRequest("Das Rückgabedatum muss zwischen Ausgabe und heute liegen.");
        if (await UeberschneidetSichAsync(zimmet.TabletId, id, zimmet.ZimmetTarihi, dto.IadeTarihi))
            return Conflict("Das Rückgabedatum überschneidet sich mit einer späteren Ausgabe desselben Geräts.");
        var person = await _db.Kullanicilar.FindAsync(zimmet.KullaniciId);
        // This branch covers non-teachers whose departure date does not come from the class and is
        // either not derived from returns or is their own. Here the date is only raised to the
        // latest return, and only once none of their loans is still active.
        if (person != null && person.Typ != "Lehrkraft" && person.AbgangsDatum.HasValue &&
            !person.AbgangsDatumVonKlasse && (!person.AbgangsDatumVonRueckgabe || person.EigenesAbgangsDatum.HasValue))
        {
            var diğerZimmetler = await _db.Zimmetler
                .Where(z => z.KullaniciId == zimmet.KullaniciId && z.Id != id && !z.Aktif && z.IadeTarihi != null)
                .Select(z => z.IadeTarihi).ToListAsync();
            var hatAktiveAusgabe = await _db.Zimmetler.AnyAsync(z => z.KullaniciId == person.Id && z.Aktif);
            if (!hatAktiveAusgabe)
            {
                // Appending the new date makes the sequence non-empty, so Max is never null. For
                // example, earlier returns of 10.03 and 02.05 with a new return of 15.04 give
                // 02.05.
                ClassDepartureRules.RaiseToReturn(person, diğerZimmetler.Append(dto.IadeTarihi).Max()!.Value);
            }
        }
        else if (person != null && (person.AbgangsDatumVonRueckgabe || person.AbgangsDatumVonKlasse))
        {
            // The class departure date is looked up by class name only when the person's date
            // follows the class; otherwise null is passed on.
            var sınıfAbgang = person.AbgangsDatumVonKlasse && person.Klasse != null
                ? await _db.Schulklassen.Where(c => c.Name == person.Klasse).Select(c => c.AbgangsDatum).FirstOrDefaultAsync()
                : null;
            var iadeTarihleri = await _db.Zimmetler
                .Where(z => z.KullaniciId == zimmet.KullaniciId && z.Id != id && !z.Aktif && z.IadeTarihi != null)
                .Select(z => z.IadeTarihi).ToListAsync();
            // The latest of all returns, including the edited one, is cut to the day, unlike the
            // full timestamp used in the branch above.
            var spaetesteRuecknahme = iadeTarihleri.Append(dto.IadeTarihi).Max()!.Value;
            var datum = spaetesteRuecknahme.Date;
            if (person.AbgangsDatumVonKlasse)
            {
                // The current loan is already inactive, so this flag reflects only the person's
                // other loans.
                var hatAktiveAusgabe = await _db.Zimmetler.AnyAsync(z => z.KullaniciId == person.Id && z.Aktif);
                ClassDepartureRules.Apply(person, sınıfAbgang, datum, hatAktiveAusgabe);
            }
            else
            {
                // The departure date follows returns alone, so it is set to the latest return day,
                // which can also lower it.
                person.AbgangsDatum = datum;
            }
        }

        // Captures the values before they are overwritten, so the log entry records the old state.
        var alt = $"Datum:{zimmet.IadeTarihi:dd.MM.yyyy}|Offen:{zimmet.RueckgabeOffen}|Status:{zimmet.TabletDurumBeiRueckgabe}";
        zimmet.IadeTarihi = dto.IadeTarihi;
        zimmet.RueckgabeBeschreibung = dto.RueckgabeBeschreibung;
        zimmet.RueckgabeNotlar = dto.RueckgabeNotlar;
        zimmet.RueckgabeOffen = dto.RueckgabeOffen;
        zimmet.RueckgabeHuelleVollstaendig = dto.RueckgabeHuelleVollstaendig;
        zimmet.RueckgabeTastaturVollstaendig = dto.RueckgabeTastaturVollstaendig;
        zimmet.RueckgabeTastaturLadekabelVollstaendig = dto.RueckgabeTastaturLadekabelVollstaendig;
        zimmet.RueckgabeLadekabelVollstaendig = dto.RueckgabeLadekabelVollstaendig;
        zimmet.RueckgabeNetzteilVollstaendig = dto.RueckgabeNetzteilVollstaendig;
        zimmet.RueckgabeStiftVollstaendig = dto.RueckgabeStiftVollstaendig;
        zimmet.RueckgabeStiftLadekabelVollstaendig = dto.RueckgabeStiftLadekabelVollstaendig;
        zimmet.RueckgabePanzerglasVollstaendig = dto.RueckgabePanzerglasVollstaendig;
        zimmet.RueckgabeHuelleSchaden = dto.RueckgabeHuelleSchaden;
        zimmet.RueckgabeTastaturSchaden = dto.RueckgabeTastaturSchaden;
        zimmet.RueckgabeTastaturLadekabelSchaden = dto.RueckgabeTastaturLadekabelSchaden;
        zimmet.RueckgabeLadekabelSchaden = dto.RueckgabeLadekabelSchaden;
        zimmet.RueckgabeNetzteilSchaden = dto.RueckgabeNetzteilSchaden;
        zimmet.RueckgabeStiftSchaden = dto.RueckgabeStiftSchaden;
        zimmet.RueckgabeStiftLadekabelSchaden = dto.RueckgabeStiftLadekabelSchaden;
        zimmet.RueckgabePanzerglasSchaden = dto.RueckgabePanzerglasSchaden;
        zimmet.RueckgabeHuelleFehlt = dto.RueckgabeHuelleFehlt;
        zimmet.RueckgabeTastaturFehlt = dto.RueckgabeTastaturFehlt;
        zimmet.RueckgabeTastaturLadekabelFehlt = dto.RueckgabeTastaturLadekabelFehlt;
        zimmet.RueckgabeLadekabelFehlt = dto.RueckgabeLadekabelFehlt;
        zimmet.RueckgabeNetzteilFehlt = dto.RueckgabeNetzteilFehlt;
        zimmet.RueckgabeStiftFehlt = dto.RueckgabeStiftFehlt;
        zimmet.RueckgabeStiftLadekabelFehlt = dto.RueckgabeStiftLadekabelFehlt;
        zimmet.RueckgabePanzerglasFehlt = dto.RueckgabePanzerglasFehlt;
        // This is true when this loan is not the tablet's newest: another loan is active, was
        // issued later, or was issued at the same moment with a higher id. In that case the
        // tablet's current status belongs to that loan and is left alone.
        var anderesAktiv = await _db.Zimmetler.AnyAsync(z => z.TabletId == zimmet.TabletId && z.Id != id &&
            (z.Aktif || z.ZimmetTarihi > zimmet.ZimmetTarihi || (z.ZimmetTarihi == zimmet.ZimmetTarihi && z.Id > id)));
        // A written-off tablet keeps its status, and the loan's recorded status stays unchanged.
        if (zimmet.Tablet?.Durum != "Abgeschrieben")
        {
            // Any other requested value, including null, falls back to "Im Lager".
            var tabletDurumNachRueckgabe = dto.TabletDurumNachRueckgabe switch
            {
                "Gemeldet" => "Gemeldet",
                "Abgeschrieben" => "Abgeschrieben",
                _ => "Im Lager"
            };
            zimmet.TabletDurumBeiRueckgabe = tabletDurumNachRueckgabe;
            if (!anderesAktiv && zimmet.Tablet != null)
            {
                // This runs before Durum is overwritten, so the rules still see the tablet's
                // previous status.
                await TabletProblemRules.ApplyReturnAsync(_db, zimmet.Tablet, tabletDurumNachRueckgabe, dto.GemeldetNotiz);
                zimmet.Tablet.Durum = tabletDurumNachRueckgabe;
            }
        }

        await _db.SaveChangesAsync();
        // The entry records only the old date, open flag and status captured above, not the other
        // return fields.
        await _auditService.LogAsync("Rückgabe bearbeitet", "Zimmet", id,
            $"Alt: {alt}");
        // The commit comes last, after both the save and the audit call have finished.
        await tx.CommitAsync();
        return NoContent();
    }
}
