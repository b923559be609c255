namespace LeiheVerwaltung.Services;

/// <summary>Ergebnis der letzten Update-Prüfung: eine neuere Version, falls gefunden.</summary>
public class UpdateState
{
    public string? NeueVersion { get; set; }
    public DateTime? GeprueftAm { get; set; }
}
