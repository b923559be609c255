using LeiheVerwaltung.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LeiheVerwaltung.Services;

/// <summary>
/// Speicherfristen: beim Start und danach täglich werden Personen und Lehrkräfte nach
/// RetentionRules gelöscht (Ausgaben, Verträge, Fotos und Anhänge über die Kaskaden, deren Dateien
/// in der Ablage), dazu Audit-Einträge, die älter als AufbewahrungAuditJahre sind.
/// </summary>
public class RetentionService : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<RetentionService> _log;

    public RetentionService(IServiceScopeFactory scopes, ILogger<RetentionService> log)
    {
        _scopes = scopes;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // Runs once at start, then after each day's delay. A failure is logged and the next
            // day runs anyway.
            try { await BereinigeAsync(DateTime.Today); }
            catch (Exception ex) { _log.LogError(ex, "Speicherfrist-Bereinigung fehlgeschlagen."); }
            // Stopping the host during the delay ends the loop without an error.
            try { await Task.Delay(TimeSpan.FromDays(1), stoppingToken); }
            catch (OperationCanceledException) { return; }
        }
    }

    public async Task BereinigeAsync(DateTime heute)
    {
        // Scoped services are resolved fresh for each run.
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var ablage = scope.ServiceProvider.GetRequiredService<FileStorageService>();
        var audit = scope.ServiceProvider.GetRequiredService<AuditService>();

        var einstellungen = await db.Schuleinstellungen.AsNoTracking().FirstOrDefaultAsync(s => s.Id == 1);
        // Without a settings row, one year applies.
        var (personen, lehrkraefte) = await RetentionRules.CandidatesAsync(db, heute, einstellungen?.AufbewahrungSchuelerJahre ?? 1);

        var personIds = personen.Select(p => p.Id).ToList();
        var lehrkraftIds = lehrkraefte.Select(l => l.Id).ToList();
        // Paths are collected before deleting, because the cascades remove the rows that hold
        // them.
        var zimmetIds = await db.Zimmetler.Where(z => personIds.Contains(z.KullaniciId)).Select(z => z.Id).ToListAsync();
        var dateien = await db.ZimmetBilder.Where(b => zimmetIds.Contains(b.ZimmetId)).Select(b => b.Speicherpfad).ToListAsync();
        dateien.AddRange(await db.EntitaetDateien
            .Where(d => (d.KullaniciId != null && personIds.Contains(d.KullaniciId.Value))
                     || (d.LehrkraftId != null && lehrkraftIds.Contains(d.LehrkraftId.Value)))
            .Select(d => d.Speicherpfad).ToListAsync());

        db.Kullanicilar.RemoveRange(personen);
        db.Lehrkraefte.RemoveRange(lehrkraefte);
        // Files are deleted only after the save succeeds. If it throws, no file is touched.
        await db.SaveChangesAsync();
        foreach (var datei in dateien) ablage.DeleteIfExists(datei);

        int auditGeloescht = 0;
        // A null AufbewahrungAuditJahre skips audit cleanup. With 2, entries older than the same
        // day two years back go.
        if (einstellungen?.AufbewahrungAuditJahre is int auditJahre)
        {
            DateTime grenze = heute.Date.AddYears(-auditJahre);
            // Deletes directly in the database, outside the change tracker.
            auditGeloescht = await db.AuditLog.Where(a => a.Timestamp < grenze).ExecuteDeleteAsync();
        }

        // Quiet runs write no audit entry.
        if (personen.Count + lehrkraefte.Count + auditGeloescht > 0)
            await audit.LogAsync("Speicherfrist-Bereinigung", "Aufbewahrung", null,
                $"Gelöscht: {personen.Count} Personen, {lehrkraefte.Count} Lehrkräfte, {auditGeloescht} Audit-Einträge");
    }
}
