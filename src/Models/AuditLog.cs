/*
 * Log entry naming an action, the affected entity type with its optional id, free-text details and
 * optionally the acting administrator.
 */
namespace LeiheVerwaltung.Models;


public class AuditLog
{
    public int Id { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string Aktion { get; set; } = string.Empty;
    public string Entitaet { get; set; } = string.Empty;
    public int? EntitaetId { get; set; }
    public string? Details { get; set; }
    public int? AdminBenutzerId { get; set; }
    public AdminBenutzer? AdminBenutzer { get; set; }
}
