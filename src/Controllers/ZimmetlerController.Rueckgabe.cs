/*
 * Closes an active tablet loan on a POST request. Inside one serializable transaction it checks
 * the administration code, loads the loan with its tablet and borrower, validates the return date,
 * and records the returned condition of each accessory. The tablet gets the chosen post-return
 * status and a status log row. When the borrower has no other active loan, their departure-date
 * fields are recomputed from the latest return date, either through their class's departure date
 * or from the return itself. The tracked changes are saved and an audit entry is written before
 * the transaction is committed.
 */
using LeiheVerwaltung.Data;
using LeiheVerwaltung.Models;
using LeiheVerwaltung.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace LeiheVerwaltung.Controllers
{
    public partial class ZimmetlerController : ControllerBase
    {
        // POST api/zimmetler/{id}/rueckgabe
        // Bestehender {id}-Wert ist die ZIMMET-ID (Route ist historisch gewachsen, nicht ändern)
        [HttpPost("{id}/rueckgabe")]
        public async Task<IActionResult> ReturnZuweisung(int id, [FromBody] IadeDto? dto)
        {
            // The serializable transaction spans the code check, reads, save and audit log. Any
            // early return disposes it without commit, so nothing written here persists unless
            // the commit at the end is reached.
            await using var tx = await _db.Database.BeginTransactionAsync(
                System.Data.IsolationLevel.Serializable);

            // The guard runs after the transaction is opened, so a 403 simply disposes the
            // transaction with nothing written.
            if (!await VerwaltungscodeGuard.IstGueltigAsync(HttpContext, _db))
                return StatusCode(403, "Verwaltungscode erforderlich oder falsch.");

            // Tablet and Kullanici are loaded in the same query because the blocks below read and
            // modify both.
            var zimmet = await _db.Zimmetler
                .Include(z => z.Tablet)
                .Include(z => z.Kullanici)
                .FirstOrDefaultAsync(z => z.Id == id);
            if (zimmet == null) return NotFound();
            // A loan that was already returned yields 204 instead of an error, so a repeated
            // request leaves the data unchanged.
            if (!zimmet.Aktif) return NoContent(); // idempotent

            // A missing body or missing date means the return happens now. Only calendar days are
            // compared. A loan issued in the afternoon may be returned the same morning. A return
            // dated the day before issue, or any day after today, is rejected with 400.
            DateTime returnDate = dto?.IadeTarihi ?? DateTime.Now;
            if (returnDate.Date > DateTime.Today || returnDate.Date < zimmet.ZimmetTarihi.Date)
                return BadRequest("Das Rückgabedatum muss zwischen Ausgabe und heute liegen.");

            // This is called with the loan id before any field of the loan changes. If it throws,
            // the transaction stays uncommitted.
            await _vertragService.EnsureForZimmetAsync(id, false);

            // Only the exact strings Gemeldet and Abgeschrieben pass through. Null, a missing body
            // or any other text, including a different casing, becomes Im Lager.
            string tabletDurum = dto?.TabletDurumNachRueckgabe switch
            {
                "Gemeldet" => "Gemeldet",
                "Abgeschrieben" => "Abgeschrieben",
                _ => "Im Lager"
            };

            zimmet.Aktif                            = false;
            zimmet.IadeTarihi                       = dto?.IadeTarihi ?? DateTime.Now;
            zimmet.TabletDurumBeiRueckgabe          = tabletDurum;

            // Return record
            zimmet.RueckgabeBeschreibung            = dto?.RueckgabeBeschreibung;
            zimmet.RueckgabeNotlar                  = dto?.RueckgabeNotlar;
            // Each checklist flag left out of the body, or every flag when the body is missing, is
            // stored as false.
            zimmet.RueckgabeOffen                   = dto?.RueckgabeOffen ?? false;
            zimmet.RueckgabeHuelleVollstaendig      = dto?.RueckgabeHuelleVollstaendig  ?? false;
            zimmet.RueckgabeTastaturVollstaendig           = dto?.RueckgabeTastaturVollstaendig         ?? false;
            zimmet.RueckgabeTastaturLadekabelVollstaendig  = dto?.RueckgabeTastaturLadekabelVollstaendig ?? false;
            zimmet.RueckgabeLadekabelVollstaendig          = dto?.RueckgabeLadekabelVollstaendig         ?? false;
            zimmet.RueckgabeNetzteilVollstaendig           = dto?.RueckgabeNetzteilVollstaendig          ?? false;
            zimmet.RueckgabeStiftVollstaendig              = dto?.RueckgabeStiftVollstaendig             ?? false;
            zimmet.RueckgabeStiftLadekabelVollstaendig     = dto?.RueckgabeStiftLadekabelVollstaendig    ?? false;
            zimmet.RueckgabePanzerglasVollstaendig  = dto?.RueckgabePanzerglasVollstaendig ?? false;
            zimmet.RueckgabeHuelleSchaden           = dto?.RueckgabeHuelleSchaden       ?? false;
            zimmet.RueckgabeTastaturSchaden                = dto?.RueckgabeTastaturSchaden              ?? false;
            zimmet.RueckgabeTastaturLadekabelSchaden       = dto?.RueckgabeTastaturLadekabelSchaden     ?? false;
            zimmet.RueckgabeLadekabelSchaden               = dto?.RueckgabeLadekabelSchaden              ?? false;
            zimmet.RueckgabeNetzteilSchaden                = dto?.RueckgabeNetzteilSchaden               ?? false;
            zimmet.RueckgabeStiftSchaden                   = dto?.RueckgabeStiftSchaden                  ?? false;
            zimmet.RueckgabeStiftLadekabelSchaden          = dto?.RueckgabeStiftLadekabelSchaden         ?? false;
            zimmet.RueckgabePanzerglasSchaden       = dto?.RueckgabePanzerglasSchaden   ?? false;
            zimmet.RueckgabeHuelleFehlt             = dto?.RueckgabeHuelleFehlt         ?? false;
            zimmet.RueckgabeTastaturFehlt                  = dto?.RueckgabeTastaturFehlt                ?? false;
            zimmet.RueckgabeTastaturLadekabelFehlt         = dto?.RueckgabeTastaturLadekabelFehlt       ?? false;
            zimmet.RueckgabeLadekabelFehlt                 = dto?.RueckgabeLadekabelFehlt                ?? false;
            zimmet.RueckgabeNetzteilFehlt                  = dto?.RueckgabeNetzteilFehlt                 ?? false;
            zimmet.RueckgabeStiftFehlt                     = dto?.RueckgabeStiftFehlt                    ?? false;
            zimmet.RueckgabeStiftLadekabelFehlt            = dto?.RueckgabeStiftLadekabelFehlt           ?? false;
            zimmet.RueckgabePanzerglasFehlt         = dto?.RueckgabePanzerglasFehlt     ?? false;

            if (zimmet.Tablet != null)
            {
                // The problem rules get the new status and the report note before Durum is
                // overwritten, so the tablet they receive still carries its prior status.
                await TabletProblemRules.ApplyReturnAsync(
                    _db, zimmet.Tablet, tabletDurum, dto?.GemeldetNotiz);
                // The previous status is read after the problem rules ran, so VonDurum reflects
                // any change they made to Durum.
                string oldStatus = zimmet.Tablet.Durum;
                zimmet.Tablet.Durum = tabletDurum;
                // The note is logged only for a Gemeldet status. The row is saved together with
                // the loan by SaveChangesAsync below.
                _db.TabletStatusLog.Add(new TabletStatusLog
                {
                    TabletId  = zimmet.TabletId,
                    VonDurum  = oldStatus,
                    NachDurum = tabletDurum,
                    Timestamp = DateTime.Now,
                    Notiz     = tabletDurum == "Gemeldet" ? dto?.GemeldetNotiz : null,
                    KullaniciId = zimmet.KullaniciId
                });
            }

            // otherActive excludes the current loan by id, since its Aktif change is not saved
            // yet. Every departure update below requires that no other loan of the borrower is
            // still active.
            if (zimmet.Kullanici != null)
            {
                // Gibt es noch weitere aktive Zimmets?
                bool otherActive = await _db.Zimmetler.AnyAsync(
                    z => z.KullaniciId == zimmet.KullaniciId &&
                         z.Aktif && z.Id != id);

                // This applies only to non-teachers whose departure date is unset or was derived
                // from their class. A date entered any other way is handled by the last block
                // below.
                if (!otherActive && zimmet.Kullanici.Typ != "Lehrkraft"
                    && (zimmet.Kullanici.AbgangsDatum is null || zimmet.Kullanici.AbgangsDatumVonKlasse))
                {
                    // Earlier returns come from the database. The current loan is excluded by id
                    // and appended from memory, because its new return date is not saved yet.
                    var andereRuecknahmen = await _db.Zimmetler
                        .Where(z => z.KullaniciId == zimmet.KullaniciId &&
                                    z.Id != id && !z.Aktif && z.IadeTarihi != null)
                        .Select(z => z.IadeTarihi)
                        .ToListAsync();
                    // The Max is never null because the current loan's IadeTarihi was set above.
                    // For example, earlier returns on 10 June and this one on 3 July give 3
                    // July.
                    var spaetesteRuecknahme = andereRuecknahmen
                        .Append(zimmet.IadeTarihi)
                        .Max()!.Value;

                    // A borrower with a class takes the departure date from the Schulklassen row
                    // matched by name. If no row matches or its date is null, this branch changes
                    // nothing.
                    if (zimmet.Kullanici.Klasse != null)
                    {
                        var klassenAbgang = await _db.Schulklassen
                            .Where(s => s.Name == zimmet.Kullanici.Klasse)
                            .Select(s => s.AbgangsDatum)
                            .FirstOrDefaultAsync();
                        if (klassenAbgang is not null)
                            ClassDepartureRules.Apply(
                                zimmet.Kullanici,
                                klassenAbgang.Value,
                                spaetesteRuecknahme.Date,
                                false);
                    }
                    else if (zimmet.Kullanici.AbgangAusstehend)
                    {
                        // A classless borrower with a pending departure gets a date from the
                        // return. With no own date it is the day of the latest return at midnight,
                        // so a return at 14:30 gives that day. With an own date, both values are
                        // passed to Later.
                        zimmet.Kullanici.AbgangsDatum = zimmet.Kullanici.EigenesAbgangsDatum
                            is { } eigenes
                            ? ClassDepartureRules.Later(eigenes, spaetesteRuecknahme.Date)
                            : spaetesteRuecknahme.Date;
                        // These flags mark the date as coming from a return and clear the pending
                        // state, so the next block skips this borrower.
                        zimmet.Kullanici.AbgangsDatumVonRueckgabe = true;
                        zimmet.Kullanici.AbgangAusstehend         = false;
                    }
                }

                // This can still be reached by a teacher, by a borrower whose date was entered
                // another way, or through the class branch above. The pending state is cleared
                // once no loan remains active.
                if (!otherActive && zimmet.Kullanici.AbgangAusstehend)
                {
                    zimmet.Kullanici.AbgangAusstehend = false;
                    if (!string.IsNullOrEmpty(zimmet.Kullanici.Klasse)
                        && zimmet.Kullanici.AbgangsDatum is null)
                    {
                        zimmet.Kullanici.EigenesAbgangsDatum = null;
                    }
                }

                // This also matches right after the classless branch set a date, if
                // AbgangsDatumVonKlasse is false, so that date is passed to RaiseToReturn too.
                if (!otherActive && zimmet.Kullanici is { Typ: not "Lehrkraft", AbgangsDatum: not null, AbgangsDatumVonKlasse: false })
                {
                    // The query repeats the earlier one because the first block may not have run.
                    var ruecknahmen = await _db.Zimmetler
                        .Where(z => z.KullaniciId == zimmet.KullaniciId &&
                                    z.Id != id && !z.Aktif && z.IadeTarihi != null)
                        .Select(z => z.IadeTarihi)
                        .ToListAsync();
                    ClassDepartureRules.RaiseToReturn(
                        zimmet.Kullanici,
                        ruecknahmen.Append(zimmet.IadeTarihi).Max()!.Value);
                }
            }

            // Saving before the audit call writes the loan, tablet, log and borrower changes
            // inside the still-open transaction.
            await _db.SaveChangesAsync();

            // Missing tablet data leaves blank parts. For example, a loan without a tablet for
            // borrower 5 returned to stock is logged as "  () ← Schüler-ID 5 → Im Lager".
            await _auditService.LogAsync("Rückgabe", "Zimmet", id,
                $"{zimmet.Tablet?.Marka} {zimmet.Tablet?.Model} " +
                $"({zimmet.Tablet?.SeriNo}) ← " +
                $"Schüler-ID {zimmet.KullaniciId} → {tabletDurum}");
            await tx.CommitAsync();
            // Success returns the same 204 as an already returned loan, so a caller cannot tell
            // the two apart from the response.
            return NoContent();
        }
    }
}
