/*
 * Creates a device loan inside a serializable transaction. It loads the tablet and the user and
 * returns BadRequest or Conflict at the first failed check. If every check passes, it marks the
 * tablet as issued, logs the status change and saves. It then ensures a contract for the new loan
 * id, writes an audit entry and commits. An early return never reaches the commit, so disposing
 * the transaction discards it.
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
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] Zimmet zimmet)
    {
        // Serializable isolation keeps the rows read by the active-loan and overlap queries
        // consistent with the insert until commit.
        await using var transaction = await _db.Database.BeginTransactionAsync(IsolationLevel.Serializable);

        var tablet = await _db.Tabletler.FindAsync(zimmet.TabletId);
        if (tablet == null)
        {
            return BadRequest("Gerät nicht gefunden");
        }

        if (tablet.Durum == "Abgeschrieben")
        {
            return Conflict("Abgeschriebene Geräte können nicht ausgegeben werden.");
        }

        // Offene Problemmeldung am Gerät? Dann keine Ausgabe.
        var hatProblem = tablet.ProblemStatus != null || tablet.Durum == "Gemeldet"
            || await _db.TabletGemeldetVerlauf.AnyAsync(v => v.TabletId == tablet.Id && v.GeloestAm == null);
        if (hatProblem)
        {
            return Conflict("Für dieses Gerät besteht ein ungeklärtes Problem. Es kann nicht ausgegeben werden.");
        }

        var kullanici = await _db.Kullanicilar.FindAsync(zimmet.KullaniciId);
        if (kullanici == null)
        {
            return BadRequest("Benutzer nicht gefunden");
        }

        if (kullanici.LoeschenAm.HasValue)
        {
            return Conflict($"Schüler ist zur Löschung vorgemerkt (am {kullanici.LoeschenAm:dd.MM.yyyy}) und kann kein Gerät erhalten.");
        }

        if (kullanici.Typ != "Lehrkraft")
        {
            if (kullanici.AbgangAusstehend)
            {
                return Conflict("Der Schüler ist Abgänger und hat noch ein Gerät zurückzugeben. Es kann kein weiteres Gerät ausgegeben werden.");
            }

            // The leaving day itself already counts: a pupil whose AbgangsDatum is today is
            // rejected.
            if (kullanici.AbgangsDatum is DateTime abgang && abgang.Date <= DateTime.Today)
            {
                return Conflict($"Schüler ist seit {abgang:dd.MM.yyyy} ausgetreten und kann kein Gerät erhalten.");
            }

            // Midnight of tomorrow, so "< morgen" matches any leaving time today or earlier, e.g.
            // today at 14:00.
            var morgen = DateTime.Today.AddDays(1);

            // Klasse des Schülers inaktiv oder bereits ausgetreten? Dann keine neue Ausgabe.
            if (kullanici.Klasse != null)
            {
                // The class is matched by name only; if no Schulklassen row has that name, the
                // class is not treated as blocked.
                var klasseGesperrt = await _db.Schulklassen
                    .AnyAsync(s =>
                        s.Name == kullanici.Klasse &&
                        (!s.Aktiv ||
                        (s.AbgangsDatum != null &&
                        s.AbgangsDatum < morgen)));
                if (klasseGesperrt)
                {
                    return Conflict("Die Klasse des Schülers ist inaktiv oder bereits ausgetreten. Es kann kein Gerät ausgegeben werden.");
                }
            }
        }
        else
        {
            // A null or unknown LehrkraftId matches no row and fails. A teacher whose leaving date
            // is today is rejected, one leaving tomorrow is accepted.
            var lehrkraftGueltig = await _db.Lehrkraefte
                .AnyAsync(l => l.Id == kullanici.LehrkraftId && l.Aktiv && l.LoeschenAm == null &&
                    (l.AbgangsDatum == null || l.AbgangsDatum >= DateTime.Today.AddDays(1)));
            if (!lehrkraftGueltig)
            {
                return Conflict("Die Lehrkraft fehlt, ist ausgeschieden oder zur Löschung vorgemerkt und kann kein Gerät erhalten.");
            }
        }

        // Geräte-Typ und Benutzer-Typ müssen zusammenpassen.
        if (tablet.Nutzungstyp == "Lehrkraft" && kullanici.Typ != "Lehrkraft")
        {
            return Conflict("Dieses Gerät ist ein Lehrkraft-Tablet und kann nur an Lehrkräfte ausgegeben werden.");
        }

        // At most one active loan per tablet is allowed.
        var bereitsAusgegeben = await _db.Zimmetler.AnyAsync(z => z.TabletId == zimmet.TabletId && z.Aktif);
        if (bereitsAusgegeben)
        {
            return Conflict("Für dieses Gerät gibt es bereits eine aktive Ausgabe");
        }

        // A default date means none was supplied. The future and overlap checks are then skipped,
        // and the date becomes DateTime.Now further down.
        if (zimmet.ZimmetTarihi != default && zimmet.ZimmetTarihi.Date > DateTime.Today)
        {
            return BadRequest("Das Ausgabedatum darf nicht in der Zukunft liegen.");
        }

        // Checked with id 0 and no end date, matching the new unsaved loan. A hit means the start
        // lies before the end of an earlier loan of this tablet.
        if (zimmet.ZimmetTarihi != default &&
            await UeberschneidetSichAsync(zimmet.TabletId, 0, zimmet.ZimmetTarihi, null))
        {
            return BadRequest("Das Ausgabedatum liegt vor dem Ende einer früheren Ausgabe desselben Geräts.");
        }

        // Id, active flag and return date from the request body are overwritten, so a client
        // cannot choose the key or create a closed loan. The class is copied as it stands at issue
        // time.
        zimmet.Id = 0;
        zimmet.KlasseBeiAusgabe = kullanici.Klasse;
        zimmet.Aktif = true;
        zimmet.IadeTarihi = null;
        if (zimmet.ZimmetTarihi == default)
        {
            zimmet.ZimmetTarihi = DateTime.Now;
        }

        // The previous status is kept for the status log entry.
        var vorherDurum = tablet.Durum;
        tablet.Durum = "Ausgegeben";

        _db.Zimmetler.Add(zimmet);
        _db.TabletStatusLog.Add(new TabletStatusLog
        {
            Tablet = tablet,
            VonDurum = vorherDurum,
            NachDurum = "Ausgegeben",
            Timestamp = DateTime.Now,
            KullaniciId = zimmet.KullaniciId
        });
        // Saving assigns zimmet.Id, which the contract and audit calls below depend on.
        await _db.SaveChangesAsync();

        var vertrag = await _vertragService.EnsureForZimmetAsync(zimmet.Id, true);

        await _auditService.LogAsync("Ausgabe erstellt", "Zimmet", zimmet.Id,
            $"{tablet.Marka} {tablet.Model} ({tablet.SeriNo}) → Schüler-ID {kullanici.Id}");

        // Commit comes only after the contract and audit calls, so an exception in either leaves
        // the transaction uncommitted.
        await transaction.CommitAsync();

        return Ok(new { zimmetId = zimmet.Id, vertragId = vertrag.Id });
    }
}
