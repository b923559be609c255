/*
 * Keeps a person's departure date in step with their class date and their last loan return, with
 * two flags recording whether the current date came from the class or was raised by a return.
 * Apply sets the date from the class, LeaveClass removes a class-derived date, and RaiseToReturn
 * pushes a date that was not set by the class forward to a later return. Later yields whichever of
 * the two days falls later, always without time of day.
 */
using LeiheVerwaltung.Models;
namespace LeiheVerwaltung.Services;
public static class ClassDepartureRules
{
    public static bool Apply(Kullanici person, DateTime? classDate, DateTime? lastReturn, bool hasActiveLoan)
    {
        // A date set other than by the class is left alone, and false reports that nothing was
        // changed.
        if (person.AbgangsDatum.HasValue && !person.AbgangsDatumVonKlasse) return false;
        if (classDate is null)
        {
            person.AbgangsDatum = null; person.AbgangsDatumVonKlasse = false; person.AbgangsDatumVonRueckgabe = false; person.LoeschenAm = null; return true;
        }
        person.AbgangsDatumVonKlasse = true;
        // Example: class day July 31, last return August 5, no active loan: this flag becomes true
        // and Later gives August 5.
        person.AbgangsDatumVonRueckgabe = !hasActiveLoan && lastReturn.HasValue && lastReturn.Value.Date >= classDate.Value.Date;
        person.AbgangsDatum = hasActiveLoan ? null : Later(classDate.Value, lastReturn);
        if (hasActiveLoan || person.AbgangsDatum > DateTime.Today) person.LoeschenAm = null;
        return true;
    }

    public static void LeaveClass(Kullanici person)
    {
        if (!person.AbgangsDatumVonKlasse) return;
        // A date already raised by a return survives leaving the class, and only the class flag is
        // cleared.
        if (!person.AbgangsDatumVonRueckgabe) { person.AbgangsDatum = null; person.LoeschenAm = null; }
        person.AbgangsDatumVonKlasse = false;
    }

    public static bool RaiseToReturn(Kullanici person, DateTime lastReturn)
    {
        if (person.Typ == "Lehrkraft" || person.AbgangsDatum is not { } classDate || person.AbgangsDatumVonKlasse) return false;
        if (person.AbgangsDatumVonRueckgabe && person.EigenesAbgangsDatum is null) return false;
        // The first raise stores the current date as EigenesAbgangsDatum, so later raises start
        // from that base rather than from an already raised date.
        var own = person.EigenesAbgangsDatum ??= classDate.Date;
        person.AbgangsDatum = Later(own, lastReturn);
        return person.AbgangsDatum != classDate;
    }

    public static DateTime Later(DateTime classDate, DateTime? lastReturn)
        => lastReturn.HasValue && lastReturn.Value.Date > classDate.Date ? lastReturn.Value.Date : classDate.Date;
}
