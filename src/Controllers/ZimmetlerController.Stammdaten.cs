/*
 * REST endpoints for Zimmetler master data: a sorted and paged list, a single read, create,
 * update, soft delete and a bulk team assignment. Each action opens its own database context
 * through DbService.GetInstanceAsync and disposes it when the action ends. Soft-deleted records
 * (IstGeloescht) are hidden from every read and from update and delete. The list and the bulk
 * update also skip inactive records. Update and the bulk update both keep IstBravoLiaCBS in step
 * with whether Teamzugehoerigkeit is CBS.
 */
using LeiheVerwaltung.Data;
using LeiheVerwaltung.Helpers;
using LeiheVerwaltung.Models;
using LeiheVerwaltung.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using static LeiheVerwaltung.Controllers.BearbeiterController;
 
namespace LeiheVerwaltung.Controllers;

/// <summary>
/// REST-API für Zimmetler
/// </summary>
public partial class ZimmetlerController : ControllerBase
{



    /// <summary>
    /// Sets one team on many Zimmetler at once. IDs that are unknown, deleted or inactive are
    /// skipped without error, and the reply counts only the records actually changed.
    /// </summary>
    [HttpPost("bulk-team")]
    public async Task<IActionResult> BulkUpdateTeam([FromBody] BulkTeamRequest request)
    {
        try
        {
            // A missing or empty ID list is rejected before any database access.
            if (request.ZimmetlerIds == null || request.ZimmetlerIds.Count == 0)
                return BadRequest(new { success = false, error = "Keine Zimmetler ausgewählt" });

            using var db = await DbService.GetInstanceAsync();

            // Alle Zimmetler laden
            var zimmetlers = await db.Zimmetlers
                .Where(z => request.ZimmetlerIds.Contains(z.Id) && !z.IstGeloescht && z.IstAktiv)
                .ToListAsync();

            // Returns 404 only when none of the given IDs matches an active, undeleted record.
            if (zimmetlers.Count == 0)
                return NotFound(new { success = false, error = "Keine gültigen Zimmetler gefunden" });

            // Team setzen - sowohl Hauptteam als auch CBS-Flag
            foreach (var zimmetler in zimmetlers)
            {
                zimmetler.Teamzugehoerigkeit = request.Teamzugehoerigkeit;
                // CBS-Flag wird basierend auf Teamzugehoerigkeit gesetzt
                zimmetler.IstBravoLiaCBS = request.Teamzugehoerigkeit == Models.Teamzugehoerigkeit.CBS;
            }

            // A single SaveChangesAsync writes all the changed records in one call.
            await db.SaveChangesAsync();

            return Ok(new { success = true, updated = zimmetlers.Count });
        }
        catch (Exception ex)
        {
            // Any exception is written to the console, and its message is returned in a 500 body.
            Console.WriteLine($"[BulkUpdateTeam] Fehler: {ex.Message}");
            return StatusCode(500, new { success = false, error = ex.Message });
        }
    }



    /// <summary>
    /// Lists active, undeleted Zimmetler one page at a time, with optional sorting.
    /// </summary>
    [HttpGet]
    [ResponseCache(NoStore = true, Duration = 0)]
    public async Task<IActionResult> GetAll(
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50,
        [FromQuery] string? sortBy = null,
        [FromQuery] string? sortDir = null)
    {
        using var db = await DbService.GetInstanceAsync();

        var query = db.Zimmetlers.Where(z => !z.IstGeloescht && z.IstAktiv);

        // Sortierung anwenden
        var sortField = sortBy?.ToLower() ?? "zimmetlernr";
        // sortBy and sortDir are lowercased, so they match case-insensitively. A missing value
        // falls back to ZimmetlerNr ascending.
        var sortDirection = sortDir?.ToLower() ?? "asc";

        // An unknown sort field also sorts by ZimmetlerNr ascending. Any sortDir other than "desc"
        // counts as ascending.
        query = sortField switch
        {
            "zimmetlernr" => sortDirection == "desc"
                ? query.OrderByDescending(z => z.ZimmetlerNr)
                : query.OrderBy(z => z.ZimmetlerNr),
            "name" => sortDirection == "desc"
                ? query.OrderByDescending(z => z.Name)
                : query.OrderBy(z => z.Name),
            "surname" => sortDirection == "desc"
                ? query.OrderByDescending(z => z.Name)
                : query.OrderBy(z => z.Name),
            "team" => sortDirection == "desc"
                ? query.OrderByDescending(z => z.Teamzugehoerigkeit)
                : query.OrderBy(z => z.Teamzugehoerigkeit),
            _ => query.OrderBy(z => z.ZimmetlerNr)
        };

        // The count runs on the filtered query before Skip/Take, so totalCount covers all matching
        // rows, not just this page.
        var totalCount = await query.CountAsync();
        // Example: page 3 with pageSize 50 skips 100 rows and returns rows 101 to 150.
        var zimmetlers = await query
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        // totalPages rounds up, so 101 matches at pageSize 50 give 3 pages. The team is sent
        // twice: once as the enum name and once lowercased.
        return Ok(new
        {
            data = zimmetlers.Select(z => new
            {
                id = z.Id,
                name = z.Name,
                vorname = z.Vorname,
                zimmetlerNr = z.ZimmetlerNr,
                personalNr = z.PersonalNr,
                team = z.Teamzugehoerigkeit.ToString(),
                teamzugehoerigkeit = z.Teamzugehoerigkeit.ToString().ToLower()
            }),
            pagination = new
            {
                page,
                pageSize,
                totalCount,
                totalPages = (int)Math.Ceiling(totalCount / (double)pageSize)
            }
        });
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> GetById(int id)
    {
        using var db = await DbService.GetInstanceAsync();
        // Unlike the list, this lookup also returns inactive records; only soft-deleted ones are
        // hidden.
        var zimmetler = await db.Zimmetlers.FirstOrDefaultAsync(z => z.Id == id && !z.IstGeloescht);

        if (zimmetler == null)
            return NotFound(new { error = "Zimmetler nicht gefunden" });

        return Ok(new
        {
            id = zimmetler.Id,
            name = zimmetler.Name,
            vorname = zimmetler.Vorname,
            zimmetlerNr = zimmetler.ZimmetlerNr,
            personalNr = zimmetler.PersonalNr,
            team = zimmetler.Teamzugehoerigkeit.ToString()
        });
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] Models.Zimmetler model)
    {
        using var db = await DbService.GetInstanceAsync();
        // The posted model is stored as sent. The 201 response points to GetById and carries only
        // the Id assigned during SaveChangesAsync.
        db.Zimmetlers.Add(model);
        await db.SaveChangesAsync();
        return CreatedAtAction(nameof(GetById), new { id = model.Id }, new { id = model.Id });
    }

    [HttpPut("{id}")]
    public async Task<IActionResult> Update(int id, [FromBody] Models.Zimmetler model)
    {
        using var db = await DbService.GetInstanceAsync();
        var existing = await db.Zimmetlers.FirstOrDefaultAsync(z => z.Id == id && !z.IstGeloescht);

        if (existing == null)
            return NotFound(new { error = "Zimmetler nicht gefunden" });

        // Only these fields are copied from the request; all other stored fields keep their
        // values.
        existing.Name = model.Name;
        existing.Vorname = model.Vorname;
        existing.ZimmetlerNr = model.ZimmetlerNr;
        existing.PersonalNr = model.PersonalNr;
        existing.Teamzugehoerigkeit = model.Teamzugehoerigkeit;
        // The CBS flag is derived from the team, the same way as in BulkUpdateTeam.
        existing.IstBravoLiaCBS = model.Teamzugehoerigkeit == Models.Teamzugehoerigkeit.CBS;

        await db.SaveChangesAsync();
        return Ok();
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(int id)
    {
        using var db = await DbService.GetInstanceAsync();
        var zimmetler = await db.Zimmetlers.FirstOrDefaultAsync(z => z.Id == id && !z.IstGeloescht);

        if (zimmetler == null)
            return NotFound(new { error = "Zimmetler nicht gefunden" });

        // Soft delete: the row stays in the table but is flagged, so every lookup here skips it
        // and a second delete returns 404.
        zimmetler.IstGeloescht = true;
        await db.SaveChangesAsync();
        return Ok();
    }
}
