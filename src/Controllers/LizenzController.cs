/*
 * Exposes the installation's license status and activation over HTTP. Status merges the
 * LicenseService status snapshot with SupportAccessService's installation ID into one anonymous
 * JSON object. Aktiviere rejects blank keys before calling the service, then turns its activation
 * result into a response.
 */
using LeiheVerwaltung.Services;
using Microsoft.AspNetCore.Mvc;

namespace LeiheVerwaltung.Controllers;

/// <summary>Lizenzstatus der Installation und Aktivierung.</summary>
[ApiController]
[Route("api/[controller]")]
public class LizenzController : ControllerBase
{
    private readonly LicenseService _license;
    private readonly SupportAccessService _supportAccess;

    public LizenzController(LicenseService license, SupportAccessService supportAccess)
    {
        _license = license;
        _supportAccess = supportAccess;
    }

    /// <summary>Aktueller Lizenzstatus inklusive Installations-ID.</summary>
    [HttpGet("status")]
    public IActionResult Status()
    {
        var s = _license.Status();
        // abgelaufenWeitergearbeitet is true only when Gueltig and Abgelaufen are both true.
        return Ok(new
        {
            installationsId = _supportAccess.GetInstallationId(),
            gueltig = s.Gueltig,
            gueltigBis = s.GueltigBis,
            tageBisAblauf = s.TageBisAblauf,
            abgelaufen = s.Abgelaufen,
            abgelaufenWeitergearbeitet = s.Gueltig && s.Abgelaufen,
            warnung = s.Warnung,
        });
    }

    /// <summary>Aktiviert die Installation mit einem Lizenzschlüssel.</summary>
    [HttpPost]
    public IActionResult Aktiviere([FromBody] LizenzDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.Schluessel))
            return BadRequest("Bitte den Lizenzschlüssel eingeben.");
        // Only Ok yields 204 No Content. The two known failures get their own messages, and the
        // default arm treats every other result as a key not valid for this installation.
        return _license.Aktiviere(dto.Schluessel) switch
        {
            LicenseActivationResult.Ok => NoContent(),
            LicenseActivationResult.Abgelaufen =>
                BadRequest("Dieser Lizenzschlüssel ist bereits abgelaufen. Bitte einen aktuellen Schlüssel anfordern."),
            LicenseActivationResult.NichtNeuer =>
                BadRequest("Dieser Lizenzschlüssel gilt kürzer als die aktuelle Lizenz. Bitte den neueren Schlüssel verwenden."),
            _ => BadRequest("Der Lizenzschlüssel ist für diese Installation nicht gültig."),
        };
    }

    /// <summary>
    /// Request body for Aktiviere. A null, empty or whitespace Schluessel never reaches
    /// LicenseService.
    /// </summary>
    public record LizenzDto(string Schluessel);
}
