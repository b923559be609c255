using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;

namespace LeiheVerwaltung.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public partial class ZimmetlerController : ControllerBase
    {
        /// <summary>
        /// Return payload: for each of the eight accessories, separate Vollstaendig, Schaden and
        /// Fehlt flags. They are independent bools, so nothing here stops a client from setting
        /// more than one for the same accessory. IadeTarihi is nullable here, unlike in
        /// RueckgabeBeschreibung, so a return may be posted without a date.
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

        /// <summary>
        /// Edit payload for a recorded return. It has the same fields as IadeDto except that
        /// IadeTarihi is required, so every edit must carry a return date.
        /// </summary>
        public record RueckgabeBearbeitenDto(
            DateTime IadeTarihi,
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
            string? TabletDurumNachRueckgabe, string? GemeldetNotiz
        );
    }
}
