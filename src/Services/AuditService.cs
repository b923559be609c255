/*
 * Writes one audit log entry per call and saves it at once, attributing it to the admin id stored
 * in the current session. The id is null when there is no HTTP context or the session key is
 * absent. Because SaveChangesAsync saves everything tracked by the shared context, other pending
 * changes are saved with the entry.
 */
using System;
using System.Threading.Tasks;
using LeiheVerwaltung.Data;
using LeiheVerwaltung.Models;
using Microsoft.AspNetCore.Http;

namespace LeiheVerwaltung.Services
{
    public class AuditService
    {
        private AppDbContext _db;
        private IHttpContextAccessor _httpContextAccessor;
        public AuditService(AppDbContext db, IHttpContextAccessor httpContextAccessor)
        {
            _db = db;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Schreibt einen Eintrag ins Audit-Protokoll.
        /// </summary>
        public async Task LogAsync(string aktion, string entitaet, int? entitaetId = null, string details = null)
        {
            var adminId = _httpContextAccessor.HttpContext?.Session.GetInt32("AdminBenutzerId");
            // The timestamp uses local time, not UTC.
            _db.AuditLog.Add(new AuditLog { Timestamp = DateTime.Now, Aktion = aktion, Entitaet = entitaet, EntitaetId = entitaetId, Details = details, AdminBenutzerId = adminId });
            await _db.SaveChangesAsync();
        }
    }
}
