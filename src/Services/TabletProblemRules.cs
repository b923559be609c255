namespace LeiheVerwaltung.Services;

using LeiheVerwaltung.Data;
using LeiheVerwaltung.Models;
using Microsoft.EntityFrameworkCore;

/// <summary>Fachregeln fuer "gemeldete Problem" an Raumgeraeten (Tablets) waehrend der Rueckgabe.</summary>
public static class TabletProblemRules
{
    /// <summary>
    /// Schliesst beim Rueckgeben eingetragene Probleme ab (in den Verlauf) und setzt den Status
    /// des Tablets. <paramref name="status"/> "Gemeldet" = das Problem ist weiterhin offen:
    /// bestehender offener Eintrag bleibt (nur Notiz wird aktualisiert), sonst wird einer angelegt.
    /// Alles andere = geloest (Verlauf bekommt GeloestAm und NachDurum, beim Tablet wird der
    /// Status zurueckgesetzt). Kein Save here - der Aufrufer speichert.
    /// </summary>
    public static async Task ApplyReturnAsync(AppDbContext db, Tablet tablet, string status, string note)
    {
        var now = DateTime.Now;
        // Every open entry is loaded, not just one, because several can be open at once and all of
        // them are updated together below.
        var offen = await db.TabletGemeldetVerlauf.Where(v => v.TabletId == tablet.Id && v.GeloestAm == null).ToListAsync();

        if (status == "Gemeldet")
        {
            tablet.ProblemStatus = "Gemeldet";
            // On a repeated report the first report time is kept. It is only set when no earlier
            // date exists.
            tablet.GemeldetAm ??= now;
            tablet.GemeldetNotiz = note;

            if (offen.Count == 0)
                db.TabletGemeldetVerlauf.Add(new TabletGemeldetVerlauf { TabletId = tablet.Id, GemeldetAm = now, Notiz = note });
            else
                foreach (var v in offen) v.Notiz = note;
            return;
        }

        // With no open entry, the history gets nothing, and the result is recorded only on the
        // tablet fields.
        foreach (var v in offen) { v.GeloestAm = now; v.NachDurum = status; }

        // "Abgeschrieben" = Tablet gilt als aufgegeben; der Verlauf behaelt den
        // vollen Weg Gemeldet -> Abgeschrieben.
        bool abgeschrieben = status == "Abgeschrieben";
        // Any other existing ProblemStatus value survives a normal return and is cleared only by a
        // write-off.
        if (abgeschrieben || tablet.ProblemStatus == null || tablet.ProblemStatus == "Gemeldet")
        {
            tablet.ProblemStatus = null;
            tablet.GemeldetAm = null;
            tablet.GemeldetNotiz = null;
            tablet.TicketNr = null;
        }
    }
}
