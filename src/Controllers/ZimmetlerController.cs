using LeiheVerwaltung.Data;
using LeiheVerwaltung.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace LeiheVerwaltung.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public partial class ZimmetlerController : ControllerBase
    {
        private const string DocxTyp = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
        private readonly AppDbContext _db;
        private readonly AuditService _auditService;
        private readonly VertragService _vertragService;
        private readonly WordTemplateService _vorlagen;

        public ZimmetlerController(AppDbContext db, AuditService auditService, VertragService vertragService, WordTemplateService vorlagen)
        {
            _db = db;
            _auditService = auditService;
            _vertragService = vertragService;
            _vorlagen = vorlagen;
        }

        [HttpGet]
        public async Task<IActionResult> Tumu()
        {
            var data = await _db.Zimmetler
                .Include(z => z.Tablet)
                .Include(z => z.Kullanici)
                .OrderByDescending(z => z.ZimmetTarihi).ToListAsync();

            // Foto sayılarını tek sorguda al (N+1 önleme)
            var fotoSayilari = await _db.ZimmetBilder
                .GroupBy(b => b.ZimmetId)
                .Select(g => new { ZimmetId = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.ZimmetId, x => x.Count);

            foreach (var z in data)
                z.FotoAnzahl = fotoSayilari.GetValueOrDefault(z.Id, 0);

            return Ok(data);
        }

        /// <summary>
        /// Return payload: for each of the eight accessories, separate Vollstaendig, Schaden and
        /// Fehlt flags. They are independent bools, so nothing here stops a client from setting
        /// more than one for the same accessory. IadeTarihi is nullable here, unlike in
        /// RueckgabeBearbeitenDto, so a return may be posted without a date.
        /// </summary>
        public record IadeDto(
            DateTime? IadeTarihi,
            string? RueckgabeBeschreibung,
            string? RueckgabeNotlar,
            bool RueckgabeOffen,
            bool RueckgabeHuelleVollstaendig, bool RueckgabeTastaturVollstaendig, bool RueckgabeTastaturLadekabelVollstaendig,
            bool RueckgabeLadekabelVollstaendig, bool RueckgabeNetzteilVollstaendig, bool RueckgabeStiftVollstaendig,
            bool RueckgabeStiftLadekabelVollstaendig, bool RueckgabePanzerglasVollstaendig,
            bool RueckgabeHuelleSchaden, bool RueckgabeTastaturSchaden, bool RueckgabeTastaturLadekabelSchaden,
            bool RueckgabeLadekabelSchaden, bool RueckgabeNetzteilSchaden, bool RueckgabeStiftSchaden,
            bool RueckgabeStiftLadekabelSchaden, bool RueckgabePanzerglasSchaden,
            bool RueckgabeHuelleFehlt, bool RueckgabeTastaturFehlt, bool RueckgabeTastaturLadekabelFehlt,
            bool RueckgabeLadekabelFehlt, bool RueckgabeNetzteilFehlt, bool RueckgabeStiftFehlt,
            bool RueckgabeStiftLadekabelFehlt, bool RueckgabePanzerglasFehlt,
            string? TabletDurumNachRueckgabe,
            string? GemeldetNotiz
        );

        /// <summary>
        /// Edit payload for an existing handover. The Hat flags record which of the eight
        /// accessories were handed out, and ZimmetTarihi is required.
        /// </summary>
        public record AusgabeBearbeitenDto(
            DateTime ZimmetTarihi,
            string? Gerätezustand,
            string? Notlar,
            bool HatHuelle,
            bool HatTastatur,
            bool HatTastaturLadekabel,
            bool HatLadekabel,
            bool HatNetzteil,
            bool HatStift,
            bool HatStiftLadekabel,
            bool HatPanzerglas
        );

        [HttpGet("{id}/vertrag")]
        public async Task<IActionResult> VertragHerunterladen(int id)
        {
            var vertrag = await _db.Vertraege.FirstOrDefaultAsync(v => v.ZimmetId == id);
            if (vertrag?.DocxInhalt is not { Length: > 0 }) return NotFound();
            return File(vertrag.DocxInhalt, DocxTyp, vertrag.DocxDateiname ?? vertrag.Dateiname);
        }

        [HttpGet("{id}/rueckgabeschein")]
        public async Task<IActionResult> RueckgabescheinHerunterladen(int id)
        {
            if (!await _db.Zimmetler.AnyAsync(z => z.Id == id)) return NotFound();
            var schein = await _vorlagen.BuildRueckgabescheinAsync(id);
            return File(schein.Inhalt, DocxTyp, schein.Dateiname);
        }

        /// <summary>
        /// True when another loan of the same tablet shares a calendar day with von..bis. A missing
        /// end runs on without end; a loan that ends on the day the other starts does not count.
        /// </summary>
        private async Task<bool> UeberschneidetSichAsync(int tabletId, int zimmetId, DateTime von, DateTime? bis)
        {
            var andere = await _db.Zimmetler
                .Where(z => z.TabletId == tabletId && z.Id != zimmetId)
                .Select(z => new { z.ZimmetTarihi, z.IadeTarihi })
                .ToListAsync();
            return andere.Any(z => (bis == null || z.ZimmetTarihi.Date < bis.Value.Date)
                && (z.IadeTarihi == null || von.Date < z.IadeTarihi.Value.Date));
        }
    }
}
