using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LeiheVerwaltung.Services;

/// <summary>
/// Prüft beim Start und danach täglich die Adresse aus Update:Url auf eine neuere Version
/// (JSON mit "version"). Ohne Adresse geschieht nichts.
/// </summary>
public class UpdateCheckService : BackgroundService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly UpdateState _state;
    private readonly ILogger<UpdateCheckService> _log;
    private readonly string? _url;

    public UpdateCheckService(UpdateState state, IConfiguration configuration, ILogger<UpdateCheckService> log)
    {
        _state = state;
        _log = log;
        _url = configuration["Update:Url"];
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Without Update:Url the service ends at once and never checks.
        if (string.IsNullOrWhiteSpace(_url)) return;
        while (!stoppingToken.IsCancellationRequested)
        {
            // A failed check is only logged, and the loop tries again a day later. During shutdown
            // the exception is not logged and ends ExecuteAsync instead.
            try { await PruefeAsync(stoppingToken); }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _log.LogWarning("Update-Prüfung fehlgeschlagen: {Fehler}", ex.Message);
            }
            // Cancelling the delay on shutdown ends the loop quietly.
            try { await Task.Delay(TimeSpan.FromDays(1), stoppingToken); }
            catch (OperationCanceledException) { return; }
        }
    }

    public async Task PruefeAsync(CancellationToken cancellationToken)
    {
        // Network errors and non-JSON replies throw. A missing or unparsable "version" is ignored.
        using var antwort = JsonDocument.Parse(await Http.GetStringAsync(_url, cancellationToken));
        if (!antwort.RootElement.TryGetProperty("version", out var feld)
            || !Version.TryParse(feld.GetString(), out var verfuegbar))
            return;
        // An assembly without a version compares as 0.0.
        var eigene = typeof(UpdateCheckService).Assembly.GetName().Version ?? new Version(0, 0);
        // Version compares numerically, so 1.10.0 is newer than 1.9.0. Only a strictly newer
        // version is stored, and a later older reply leaves an earlier notice in place.
        if (verfuegbar <= eigene) return;
        _state.NeueVersion = verfuegbar.ToString();
        _state.GeprueftAm = DateTime.Now;
        _log.LogInformation("Neue Version {Version} verfügbar (installiert: {Eigene}).", verfuegbar, eigene);
    }
}
