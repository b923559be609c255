namespace LeiheVerwaltung.Services;

/// <summary>Platzhalter für die PDF-Erstellung; derzeit ruft niemand ein Mitglied auf.</summary>
public class PdfService
{
}
