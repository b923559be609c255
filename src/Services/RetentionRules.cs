using LeiheVerwaltung.Data;
using LeiheVerwaltung.Models;
using Microsoft.EntityFrameworkCore;

namespace LeiheVerwaltung.Services;

/// <summary>
/// Saklama süresi hesabı. Silme tarihi gelmiş ya da çıkış tarihi saklama süresini
/// aşmış kullanıcı ve lehrkraft kayıtları temizlenir. Teslim edilmemiş ya da iadesi
/// açık zimmeti olanlar atlanır.
/// Saf pencere hesabı (Cutoff) bundan ayrı ve tam birim test edilebilir.
/// </summary>
public static class RetentionRules
{
    /// <summary>today − years (takvim yıldönümü yaklaşımı).</summary>
    public static DateTime Cutoff(DateTime today, int years)
    {
        // Time of day is dropped, so the window runs in whole days. AddYears turns 29 Feb into 28
        // Feb when the target year has no leap day.
        DateTime c = today.Date.AddYears(-years);
        // Schalttag-Fallback: 28.02. yıldönümü Schaltjahr'da 28.02. kalmaz
        // (29.02.'e kayacağı için "pencere = Cutoff" eşiği kaçırırdı).
        if (today.Month == 2 && today.Day == 28 && !DateTime.IsLeapYear(today.Year)
            && DateTime.IsLeapYear(c.Year))
            c = c.AddDays(1);
        return c;
    }

    /// <summary>
    /// Aday listeleri: sınıfı olmayan ve açık zimmetli kullanıcısı bulunmayan lehrkraft
    /// kayıtları; bunlara bağlı kullanıcılar ile açık zimmeti olmayan diğer kullanıcılar.
    /// </summary>
    public static async Task<(List<Kullanici> users, List<Lehrkraft> teachers)> CandidatesAsync(AppDbContext db, DateTime today, int years)
    {
        // A set deletion date always wins: the leaving date is checked against the cutoff only
        // when LoeschenAm is null.
        DateTime cutoff = Cutoff(today, years);
        var teachers = await db.Lehrkraefte.AsNoTracking()
            .Where(t => (t.LoeschenAm != null && t.LoeschenAm.Value.Date <= today) ||
                        (t.LoeschenAm == null && t.AbgangsDatum != null && t.AbgangsDatum.Value.Date <= cutoff))
            .Where(t => !db.Schulklassen.Any(c => c.LehrkraftId == t.Id))
            .Where(t => !db.Kullanicilar.Any(p => p.LehrkraftId == t.Id &&
                        db.Zimmetler.Any(z => z.KullaniciId == p.Id && (z.Aktif || z.RueckgabeOffen))))
            .ToListAsync();
        // The ids are loaded into a list so that Contains can run inside the user query.
        List<int> teacherIds = teachers.Select(t => t.Id).ToList();

        // Users linked to a selected teacher are taken whatever their own dates. Users of type
        // "Lehrkraft" without a teacher link are never taken. Anyone with an active or unreturned
        // loan is always dropped.
        var users = await db.Kullanicilar.AsNoTracking()
            .Where(p => (p.Typ != "Lehrkraft" && p.LehrkraftId == null &&
                        ((p.LoeschenAm != null && p.LoeschenAm.Value.Date <= today) ||
                         (p.LoeschenAm == null && p.AbgangsDatum != null && p.AbgangsDatum.Value.Date <= cutoff))) ||
                        (p.LehrkraftId != null && teacherIds.Contains(p.LehrkraftId.Value)))
            .Where(p => !db.Zimmetler.Any(z => z.KullaniciId == p.Id && (z.Aktif || z.RueckgabeOffen)))
            .ToListAsync();

        return (users, teachers);
    }
}
