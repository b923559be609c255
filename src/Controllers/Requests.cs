/*
 * Request body records carrying a deletion reason or an optional exit date.
 */
namespace LeiheVerwaltung.Controllers;

public record LoeschenAufAntragDto(string Grund);
public record AustrittDto(DateTime? Datum);
public record KlassenAustrittDto(DateTime? Datum);
public record LehrkraftAustrittDto(DateTime? Datum);
