/*
 * Account record for an administrator, holding hashes of its password, recovery code and
 * Verwaltungscode rather than the secrets themselves.
 */
namespace LeiheVerwaltung.Models;


public class AdminBenutzer
{
    public int Id { get; set; }
    public string Benutzername { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string? RecoveryCodeHash { get; set; }
    public string? VerwaltungscodeHash { get; set; }
    public DateTime ErstelltAm { get; set; } = DateTime.Now;
    public DateTime? LetzterLogin { get; set; }
}
