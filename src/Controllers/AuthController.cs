using System.Security.Cryptography;
using LeiheVerwaltung.Data;
using LeiheVerwaltung.Models;
using LeiheVerwaltung.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace LeiheVerwaltung.Controllers;

/// <summary>Administrator-Konto: Einrichtung, Anmeldung und Abmeldung.</summary>
[ApiController]
[Route("api/[controller]")]
public class AuthController : ControllerBase
{
    /// <summary>
    /// Codes use only these 32 characters. Three groups of 4 joined by '-' give 14 characters, for
    /// example "ABCD-EFGH-JKLM".
    /// </summary>
    private const string CodeZeichen = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private readonly AppDbContext _db;
    private readonly PasswordHasher<AdminBenutzer> _hasher = new();

    public AuthController(AppDbContext db)
    {
        _db = db;
    }

    public record AnmeldungDto(string? Benutzername, string? Passwort);

    [HttpGet("hat-konto")]
    public async Task<IActionResult> HatKonto() => Ok(new { hatKonto = await _db.AdminBenutzer.AnyAsync() });

    /// <summary>Legt das einzige Administrator-Konto an; der Verwaltungscode wird nur hier einmal angezeigt.</summary>
    [HttpPost("registrieren")]
    public async Task<IActionResult> Registrieren([FromBody] AnmeldungDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.Benutzername) || string.IsNullOrEmpty(dto.Passwort))
            return BadRequest("Benutzername und Passwort sind erforderlich.");
        // Serializable, so two concurrent registrations cannot both see no account and both insert
        // one. An early return disposes the transaction uncommitted.
        await using var tx = await _db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        if (await _db.AdminBenutzer.AnyAsync())
            return Conflict("Es besteht bereits ein Administrator-Konto.");

        string verwaltungscode = string.Join("-", Enumerable.Range(0, 3)
            .Select(_ => RandomNumberGenerator.GetString(CodeZeichen, 4)));
        var admin = new AdminBenutzer { Benutzername = dto.Benutzername.Trim(), LetzterLogin = DateTime.Now };
        admin.PasswordHash = _hasher.HashPassword(admin, dto.Passwort);
        // Only the hash is stored. The plain code exists only in this response.
        admin.VerwaltungscodeHash = _hasher.HashPassword(admin, verwaltungscode);
        _db.AdminBenutzer.Add(admin);
        await _db.SaveChangesAsync();
        await tx.CommitAsync();

        Anmelden(admin);
        return Ok(new { benutzername = admin.Benutzername, verwaltungscode });
    }

    [HttpPost("login")]
    public async Task<IActionResult> Login([FromBody] AnmeldungDto dto)
    {
        string name = dto.Benutzername?.Trim() ?? "";
        var admin = await _db.AdminBenutzer.FirstOrDefaultAsync(a => a.Benutzername == name);
        // Unknown name, empty password and wrong password all get the same answer. Any result
        // other than Failed, including a rehash request, counts as success.
        if (admin == null || string.IsNullOrEmpty(dto.Passwort)
            || _hasher.VerifyHashedPassword(admin, admin.PasswordHash, dto.Passwort) == PasswordVerificationResult.Failed)
            return Unauthorized("Benutzername oder Passwort ist falsch.");

        admin.LetzterLogin = DateTime.Now;
        await _db.SaveChangesAsync();
        Anmelden(admin);
        return Ok(new { benutzername = admin.Benutzername });
    }

    [HttpPost("logout")]
    public IActionResult Logout()
    {
        HttpContext.Session.Clear();
        // Cleared together with the session so the two stay in step. Anmelden sets both.
        AppWindowHost.Angemeldet = false;
        return NoContent();
    }

    private void Anmelden(AdminBenutzer admin)
    {
        HttpContext.Session.SetInt32("AdminBenutzerId", admin.Id);
        AppWindowHost.Angemeldet = true;
    }
}
