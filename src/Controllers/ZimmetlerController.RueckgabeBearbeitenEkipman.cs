/*
 * Lets an admin correct the dates, note and type on a loan record that has already been returned,
 * and appends an edit line to the record's Kalem text, all inside one database transaction. After
 * the edit is saved, it checks whether any unreturned record still shares this record's ExcelFund.
 * If none does, a matching equipment row marked "Verilmiş" is set back to "Boşta".
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using LeiheVerwaltung;
using LeiheVerwaltung.Models;

namespace LeiheVerwaltung.Controllers {
    [ApiController]
    [Route("api/[controller]")]
    public partial class ZimmetlerController : ControllerBase {
        public async Task<IActionResult> RueckgabeBearbeiten(int id, [FromBody] RueckgabeBearbeitenDto dto) {
            var oturum = HttpContext.GetMevcutKullanici();
            // A missing session or a non-admin role returns 401 before any transaction work
            // happens.
            if (oturum == null || oturum.Rol != "Admin") return Unauthorized();

            await using var transaction = await _context.Database.BeginTransactionAsync();
            try {
                var kayit = await _context.Zimmets.FindAsync(id);
                // Only records with IadeEdildi nonzero can be edited, and returning here disposes
                // the transaction uncommitted.
                if (kayit == null || kayit.IadeEdildi == 0) return BadRequest("Kayıt bulunamadı veya henüz iade edilmemiş!");

                // İade tarihi bugünden ileriye alınamaz
                if (ParseNullableTarih(dto.IadeTarihi)?.Date > DateTime.Now.Date) return BadRequest("İade tarihi bugünden ileri bir tarih olamaz!");

                // The audit line uses the raw DTO strings, and the newline keeps earlier entries
                // in Kalem.
                string bilgiMetni = $"[DÜZENLEME {DateTime.Now:dd.MM.yyyy HH:mm}] Teslim: {FormatTarih(dto.TeslimEdilenTarih)}, İade: {FormatTarih(dto.IadeTarihi)}, Ju.Tür: {dto.JugendType}, Özlk: {dto.PdfComment}";
                kayit.Kalem += "\n" + bilgiMetni;

                // Empty or unparseable input gives null, so "" clears the stored date, and null >
                // today is false, so it passes the future check.
                static DateTime? ParseNullableTarih(string? val) {
                    if (DateTime.TryParse(val, out var d)) return d;
                    return null;
                }
                kayit.TeslimEdilenTarih = ParseNullableTarih(dto.TeslimEdilenTarih);
                kayit.IadeTarihi = ParseNullableTarih(dto.IadeTarihi);
                kayit.HuvviyetNotu = dto.HuvviyetNotu;
                kayit.JugendType = dto.JugendType;
                // Saving inside the transaction means this edit and the status change commit or
                // roll back together.
                await _context.SaveChangesAsync();

                // İade edildiğinde, üzerine zimmetli başka bir kayıt kalmadı mı diye kontrol et!
                bool hala_odunc = await _context.Zimmets.AnyAsync(x => x.ExcelFund == kayit.ExcelFund && x.IadeEdildi == 0);
                if (!hala_odunc) {
                    var ekipman = await _context.Ekipmanlar.FirstOrDefaultAsync(x => x.Fundnr == kayit.ExcelFund);
                    // Only the first equipment row with this Fundnr is checked.
                    if (ekipman != null && ekipman.Durum == "Verilmiş") {
                        ekipman.Durum = "Boşta";
                        await _context.SaveChangesAsync();
                    }
                }

                await transaction.CommitAsync();
                return Ok();
            } catch (Exception ex) {
                // A rollback undoes both saves, and the exception message is returned with status
                // 500.
                await transaction.RollbackAsync();
                return StatusCode(500, "Hata: " + ex.Message);
            }
        }

        /// <summary>
        /// Dates arrive as strings and are parsed by ParseNullableTarih.
        /// </summary>
        public class RueckgabeBearbeitenDto {
            public int RecordId { get; set; }
            public string TeslimEdilenTarih { get; set; } = "";
            public string IadeTarihi { get; set; } = "";
            public string? HuvviyetNotu { get; set; }
            public string? JugendType { get; set; }
            public string? PdfComment { get; set; }
        }
    }
}
