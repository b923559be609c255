using System;
using System.Threading.Tasks;
using LeiheVerwaltung.Data;
using LeiheVerwaltung.Models;
using Microsoft.AspNetCore.Http;

namespace LeiheVerwaltung.Services
{
    public class AuditService
    {
        private AppDbContext ctx;
        private Microsoft.AspNetCore.Http.IHttpContextAccessor acc;
        public AuditService(AppDbContext db, Microsoft.AspNetCore.Http.IHttpContextAccessor http)
        {
            ctx = db;
            acc = http;
        }

        /// <summary>
        /// Schreibt einen Eintrag ins Audit-Protokoll.
        /// </summary>
        public async Task LogAsync(string aktion, string entitaet, int? entitaetId = null, string details = null)
        {
            // Null outside a request or when nobody is signed in as administrator; the entry is
            // then saved without an actor.
            var admId = acc.HttpContext?.Session.GetInt32("AdminBenutzerId");
            var al = new Models.AuditLog { Timestamp = DateTime.Now, Aktion = aktion, Entitaet = entitaet, EntitaetId = entitaetId, Details = details, AdminBenutzerId = admId };
            ctx.AuditLog.Add(al);
            // Saves the entry at once, together with any other pending changes on this shared
            // context.
            await ctx.SaveChangesAsync();
        }
    }
}
