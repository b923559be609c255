namespace LeiheVerwaltung.Services;

/// <summary>Ausgefülltes Word-Dokument und sein Dateiname.</summary>
public record WordTemplateResult(byte[] Inhalt, string Dateiname);
