namespace LeiheVerwaltung.Services;

/// <summary>
/// Lizenzprüfung: Der aktivierte Schlüssel liegt in .lizenz im Datenordner und wird gegen den
/// öffentlichen Schlüssel des Herstellers und die Installations-ID geprüft.
/// </summary>
public class LicenseService
{
    /// <summary>Öffentlicher Schlüssel (P-256, SubjectPublicKeyInfo) dieses Builds.</summary>
    private const string EingebauterOeffentlicherSchluessel =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEKRp7uIUTLwtSdrfMsQQagA59hHt4c6DtstKzJyAf7/Sm4rmcm2T2Bp3hxGPe1P2PW0PbIVy7FRpyhc266C5tlg==";

    private readonly string _lizenzPfad;
    private readonly SupportAccessService _supportAccess;
    private readonly string _oeffentlicherSchluessel;
    private readonly Func<DateTime> _heute;
    private readonly object _sperre = new();
    private bool _geladen;
    private DateTime? _gespeichertBis;

    /// <param name="oeffentlicherSchluessel">null: der eingebaute Schlüssel.</param>
    /// <param name="heute">null: DateTime.Today.</param>
    public LicenseService(string dataRoot, SupportAccessService supportAccess, string? oeffentlicherSchluessel, Func<DateTime>? heute)
    {
        _lizenzPfad = Path.Combine(dataRoot, ".lizenz");
        _supportAccess = supportAccess;
        _oeffentlicherSchluessel = oeffentlicherSchluessel ?? EingebauterOeffentlicherSchluessel;
        _heute = heute ?? (() => DateTime.Today);
    }

    public LicenseStatus Status()
    {
        if (GespeichertBis() is not DateTime gueltigBis)
            return new LicenseStatus(false, null, false, null);
        DateTime heute = _heute().Date;
        return new LicenseStatus(true, gueltigBis, gueltigBis < heute, (gueltigBis - heute).Days);
    }

    public bool IstLizenziert() => Status().Gueltig;

    /// <summary>Gültiger, aber abgelaufener Schlüssel: nur noch lesen.</summary>
    public bool IstNurLesen()
    {
        var s = Status();
        return s.Gueltig && s.Abgelaufen;
    }

    public LicenseActivationResult Aktiviere(string schluessel)
    {
        lock (_sperre)
        {
            if (!Pruefe(schluessel, out DateTime gueltigBis)) return LicenseActivationResult.Ungueltig;
            if (gueltigBis < _heute().Date) return LicenseActivationResult.Abgelaufen;
            var aktuell = Status();
            if (aktuell.Gueltig && gueltigBis < aktuell.GueltigBis) return LicenseActivationResult.NichtNeuer;
            File.WriteAllText(_lizenzPfad, schluessel.Trim());
            _gespeichertBis = gueltigBis;
            return LicenseActivationResult.Ok;
        }
    }

    /// <summary>
    /// Ablaufdatum des gespeicherten Schlüssels, falls er gültig signiert ist; Datei und Signatur
    /// werden nur einmal geprüft, nicht bei jeder Anfrage.
    /// </summary>
    private DateTime? GespeichertBis()
    {
        lock (_sperre)
        {
            if (!_geladen)
            {
                string? schluessel = File.Exists(_lizenzPfad) ? File.ReadAllText(_lizenzPfad).Trim() : null;
                _gespeichertBis = Pruefe(schluessel, out DateTime gueltigBis) ? gueltigBis : null;
                _geladen = true;
            }
            return _gespeichertBis;
        }
    }

    private bool Pruefe(string? schluessel, out DateTime gueltigBis) =>
        LicenseKeyFormat.Verify(schluessel, _oeffentlicherSchluessel, _supportAccess.GetInstallationId(), out gueltigBis);
}
