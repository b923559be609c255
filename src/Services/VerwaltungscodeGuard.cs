using LeiheVerwaltung.Data;
using LeiheVerwaltung.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;

namespace LeiheVerwaltung.Services;

/// <summary>
/// Prüft den Verwaltungscode im Header X-Verwaltungscode gegen den des angemeldeten Administrators.
/// </summary>
public static class VerwaltungscodeGuard
{
    public const string Header = "X-Verwaltungscode";

    public static async Task<bool> IstGueltigAsync(HttpContext context, AppDbContext db)
    {
        int? adminId = context.Session.GetInt32("AdminBenutzerId");
        string code = context.Request.Headers[Header].ToString().Trim();
        // Without a session admin or with a blank header, the check fails before any database
        // lookup.
        if (adminId is null || code.Length == 0) return false;
        var admin = await db.AdminBenutzer.FindAsync(adminId.Value);
        // An admin without a stored code hash never passes.
        if (admin?.VerwaltungscodeHash is null) return false;
        // SuccessRehashNeeded also counts as valid.
        return new PasswordHasher<AdminBenutzer>().VerifyHashedPassword(admin, admin.VerwaltungscodeHash, code)
            != PasswordVerificationResult.Failed;
    }
}
