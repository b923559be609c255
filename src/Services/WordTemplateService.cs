/*
 * Builds filled Word documents for one tablet issue: a loan contract (BuildAsync) and a return
 * slip (BuildRueckgabescheinAsync). Each loads the issue with its tablet and user, plus the school
 * settings row with key 1, and turns them into a map from content-control tag to text. The .docx
 * template is copied into memory and opened as a zip, and word/document.xml is parsed.
 * FillContentControls then writes each mapped value into the matching controls; the contract also
 * replaces {{KEY}} text tokens. The XML entry is written back as a new entry, and the bytes are
 * returned with a file name from BuildStandardFileName.
 */
using System.IO.Compression;
using System.Xml.Linq;
using LeiheVerwaltung.Data;
using LeiheVerwaltung.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;

namespace LeiheVerwaltung.Services;

public class WordTemplateService
{
    private readonly AppDbContext _db;
    private readonly IWebHostEnvironment _env;

    public WordTemplateService(AppDbContext db, IWebHostEnvironment env)
    {
        _db = db;
        _env = env;
    }

    /// <summary>
    /// Throws InvalidOperationException when the issue, its tablet or its user is missing, so every
    /// later access to z.Tablet and z.Kullanici can assume non-null.
    /// </summary>
    public async Task<WordTemplateResult> BuildAsync(int zimmetId)
    {
        var z = await _db.Zimmetler.Include(x => x.Tablet).Include(x => x.Kullanici)
            .FirstOrDefaultAsync(x => x.Id == zimmetId);
        if (z is null || z.Tablet is null || z.Kullanici is null)
            throw new InvalidOperationException("Ausgabe nicht gefunden");

        // The settings row may be absent; each value read through schule?. then falls back to an
        // empty string.
        var schule = await _db.Schuleinstellungen.FindAsync(1);

        // A Schulname that is null, empty or only whitespace counts as unset, and the user's own
        // Schule value is used instead.
        var schulname = !string.IsNullOrWhiteSpace(schule?.Schulname) ? schule!.Schulname : z.Kullanici.Schule;
        var k = z.Kullanici;
        var t = z.Tablet;
        // Takes the number of the first contract linked to this issue, or an empty string when
        // there is none.
        var vertragsnummer = await _db.Vertraege.Where(v => v.ZimmetId == z.Id).Select(v => v.Vertragsnummer).FirstOrDefaultAsync() ?? string.Empty;
        var nutzungsbedingungenVersion = (await _db.Dokumente.FirstOrDefaultAsync(d => d.Typ == "NutzungsbedingungenIPad"))?.Version ?? string.Empty;

        var templatePath = Path.Combine(_env.ContentRootPath, "Templates", "Deutsch.template.docx");
        if (!File.Exists(templatePath))
            throw new FileNotFoundException("Word-Vorlage wurde nicht gefunden.", templatePath);

        var templateBytes = await File.ReadAllBytesAsync(templatePath);

        // The guardian address is only used when the guardian is flagged as living elsewhere;
        // otherwise the student's street and PLZ/Ort are repeated.
        var sorgeberechtigterStrasse = k.SorgeberechtigterHatAbweichendeAdresse ? k.SorgeberechtigterStrasse : k.Strasse;
        var sorgeberechtigterPlzOrt = k.SorgeberechtigterHatAbweichendeAdresse
            ? JoinPlzOrt(k.SorgeberechtigterPlz, k.SorgeberechtigterOrt)
            : JoinPlzOrt(k.Plz, k.Ort);

        // Keys must match the w:tag values in the template exactly, since the dictionary compares
        // them case-sensitively. Lowercase and PascalCase aliases of the same value let templates
        // using either tag set be filled. Tags without a key keep their template content. The
        // class prefers KlasseBeiAusgabe over the user's current class.
        var values = new Dictionary<string, string>
        {
            ["firstname"] = k.AdSoyad,
            ["schoolname"] = schulname ?? string.Empty,
            ["class"] = z.KlasseBeiAusgabe ?? k.Klasse ?? string.Empty,
            ["schulename"] = schulname ?? string.Empty,
            ["schulestreet"] = schule?.Strasse ?? string.Empty,
            ["schuleortplz"] = JoinPlzOrt(schule?.Plz, schule?.Ort),
            ["street"] = k.Strasse ?? string.Empty,
            ["plzort"] = JoinPlzOrt(k.Plz, k.Ort),
            ["familyname"] = k.Sorgeberechtigter ?? string.Empty,
            ["familystreet"] = sorgeberechtigterStrasse ?? string.Empty,
            ["familyplzort"] = sorgeberechtigterPlzOrt,
            ["version"] = nutzungsbedingungenVersion,
            ["vertragsnummer"] = vertragsnummer,
            ["seriennummer"] = t.SeriNo,
            ["date"] = z.ZimmetTarihi.ToString("dd.MM.yyyy"),
            ["principal"] = schule?.Schulleitung ?? string.Empty,
            ["StudentName"] = k.AdSoyad,
            ["Schule"] = schulname ?? string.Empty,
            ["Klasse"] = z.KlasseBeiAusgabe ?? k.Klasse ?? string.Empty,
            ["StudentStrasse"] = k.Strasse ?? string.Empty,
            ["StudentPlzOrt"] = JoinPlzOrt(k.Plz, k.Ort),
            ["SorgeberechtigterName"] = k.Sorgeberechtigter ?? string.Empty,
            ["SorgeberechtigterStrasse"] = sorgeberechtigterStrasse ?? string.Empty,
            ["SorgeberechtigterPlzOrt"] = sorgeberechtigterPlzOrt,
            ["NutzungsbedingungenVersion"] = nutzungsbedingungenVersion,
            ["Seriennummer"] = t.SeriNo,
            ["AusgabeDatum"] = z.ZimmetTarihi.ToString("dd.MM.yyyy"),
            ["Geraetezustand"] = z.Gerätezustand ?? string.Empty,
            ["geraetezustand"] = z.Gerätezustand ?? string.Empty,
            ["ZubehoerHuelle"] = Check(z.HatHuelle),
            ["ZubehoerTastatur"] = Check(z.HatTastatur),
            ["ZubehoerTastaturLadekabel"] = Check(z.HatTastaturLadekabel),
            ["ZubehoerLadekabel"] = Check(z.HatLadekabel),
            ["ZubehoerNetzteil"] = Check(z.HatNetzteil),
            ["ZubehoerStift"] = Check(z.HatStift),
            ["ZubehoerStiftLadekabel"] = Check(z.HatStiftLadekabel),
            ["ZubehoerPanzerglas"] = Check(z.HatPanzerglas),
            // Checkbox-Tagvalues in der Ausleihvorlage.
            ["checkcover"] = Check(z.HatHuelle),
            ["checkkeyboard"] = Check(z.HatTastatur),
            ["checkcablekeyboard"] = Check(z.HatTastaturLadekabel),
            ["checkcableipad"] = Check(z.HatLadekabel),
            ["checkadapter"] = Check(z.HatNetzteil),
            ["checkpen"] = Check(z.HatStift),
            ["checkpencable"] = Check(z.HatStiftLadekabel),
            ["checkpanzerglas"] = Check(z.HatPanzerglas)
        };

        // These replace literal {{KEY}} text rather than content controls. Every CR and LF in the
        // note becomes a space, so "A\r\nB" becomes "A  B" with two spaces.
        var traegerTokens = new Dictionary<string, string>
        {
            ["TRAEGER_NAME"] = schule?.TraegerName ?? string.Empty,
            ["TRAEGER_VERTRETER"] = schule?.TraegerVertreter ?? string.Empty,
            ["TRAEGER_ZUSATZ"] = schule?.TraegerZusatz ?? string.Empty,
            ["TRAEGER_STRASSE"] = schule?.TraegerStrasse ?? string.Empty,
            ["TRAEGER_PLZ"] = schule?.TraegerPlz ?? string.Empty,
            ["TRAEGER_ORT"] = schule?.TraegerOrt ?? string.Empty,
            ["ZUSATZHINWEIS"] = (schule?.ZusatzhinweisVertrag ?? string.Empty)
                .Replace("\r", " ")
                .Replace("\n", " ")
        };

        // The template is copied into a writable, seekable stream because Update mode needs one.
        // Position is reset so the archive reads from the start. leaveOpen is true so
        // stream.ToArray can run after the archive is disposed, and that dispose is what writes
        // the finished zip into the stream.
        using var stream = new MemoryStream();
        await stream.WriteAsync(templateBytes);
        stream.Position = 0;
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Update, true))
        {
            // Entry names written with a backslash separator are accepted as well.
            var entry = archive.GetEntry("word/document.xml")
                ?? archive.GetEntry("word\\document.xml")
                ?? throw new InvalidOperationException("Ungültige Word-Vorlage: word/document.xml fehlt.");

            XDocument document;
            await using (var entryStream = entry.Open())
            {
                // PreserveWhitespace keeps spaces inside text nodes as they are in the template.
                document = await XDocument.LoadAsync(entryStream, LoadOptions.PreserveWhitespace, CancellationToken.None);
            }

            // Content controls are filled first, so the token pass also scans the inserted values:
            // a value containing {{TRAEGER_NAME}} would be replaced too.
            FillContentControls(document, values);
            ReplaceTraegerTokens(document, traegerTokens);

            // Deleting and recreating the entry gives a fresh, empty entry, so no bytes of the old
            // XML can remain behind the new, possibly shorter content.
            entry.Delete();
            var newEntry = archive.CreateEntry("word/document.xml", CompressionLevel.Optimal);
            await using (var writeStream = newEntry.Open())
            {
                // DisableFormatting writes the XML without added indentation, so no new whitespace
                // appears between elements.
                await document.SaveAsync(writeStream, SaveOptions.DisableFormatting, CancellationToken.None);
            }
        }

        // The school year falls back from the user to the settings row; the issue date supplies
        // the date part of the name.
        var fileName = BuildStandardFileName(
            "Leihvertrag",
            k.AdSoyad,
            k.Schuljahr ?? schule?.Schuljahr,
            k.Klasse,
            t.SeriNo,
            z.ZimmetTarihi,
            "docx");
        return new WordTemplateResult(stream.ToArray(), fileName);
    }

    /// <summary>
    /// Builds the return slip the same way, but without {{KEY}} tokens. Condition text comes from
    /// RueckgabeBeschreibung, and the class is the user's current class.
    /// </summary>
    public async Task<WordTemplateResult> BuildRueckgabescheinAsync(int zimmetId)
    {
        var z = await _db.Zimmetler.Include(x => x.Tablet).Include(x => x.Kullanici)
            .FirstOrDefaultAsync(x => x.Id == zimmetId);
        if (z is null || z.Tablet is null || z.Kullanici is null)
            throw new InvalidOperationException("Ausgabe nicht gefunden");

        var templatePath = Path.Combine(_env.ContentRootPath, "Templates", "Rueckgabeschein.template.docx");
        if (!File.Exists(templatePath))
            throw new FileNotFoundException("Rückgabeschein-Vorlage nicht gefunden.", templatePath);

        var templateBytes = await File.ReadAllBytesAsync(templatePath);

        // While no return date is recorded, today's date is printed instead.
        var iadeDatum = (z.IadeTarihi ?? DateTime.Now).ToString("dd.MM.yyyy");

        var schule = await _db.Schuleinstellungen.FindAsync(1);
        var schulname = !string.IsNullOrWhiteSpace(schule?.Schulname) ? schule!.Schulname : z.Kullanici.Schule;

        // Issue-time accessory marks come first. Each returned accessory then has three marks
        // (voll, schaden, fehlt) taken from separate flags, so several or none of them may be
        // ticked. The screen protector has only the three return marks here, with no issue-time
        // checkpanzerglas tag.
        var values = new Dictionary<string, string>
        {
            ["firstname"] = z.Kullanici.AdSoyad,
            ["class"] = z.Kullanici.Klasse ?? string.Empty,
            ["seriennummer"] = z.Tablet.SeriNo,
            ["rückgabedatum"] = iadeDatum,
            ["date"] = iadeDatum,
            ["schulename"] = schulname ?? string.Empty,
            ["schulestreet"] = schule?.Strasse ?? string.Empty,
            ["schuleortplz"] = JoinPlzOrt(schule?.Plz, schule?.Ort),
            ["geraetezustand"] = z.RueckgabeBeschreibung ?? string.Empty,
            ["vertragsnummer"] = await _db.Vertraege.Where(v => v.ZimmetId == zimmetId).Select(v => v.Vertragsnummer).FirstOrDefaultAsync() ?? string.Empty,
            // Einzelne Prüf-Tags aus der Rückgabescheinvorlage.
            ["checkcover"] = Check(z.HatHuelle),
            ["checkkeyboard"] = Check(z.HatTastatur),
            ["checkcablekeyboard"] = Check(z.HatTastaturLadekabel),
            ["checkcableipad"] = Check(z.HatLadekabel),
            ["checkadapter"] = Check(z.HatNetzteil),
            ["checkpen"] = Check(z.HatStift),
            ["checkpencable"] = Check(z.HatStiftLadekabel),
            ["checkcovervoll"] = Check(z.RueckgabeHuelleVollstaendig),
            ["checkcoverschaden"] = Check(z.RueckgabeHuelleSchaden),
            ["checkcoverfehlt"] = Check(z.RueckgabeHuelleFehlt),
            ["checkkeyboardvoll"] = Check(z.RueckgabeTastaturVollstaendig),
            ["checkkeyboardschaden"] = Check(z.RueckgabeTastaturSchaden),
            ["checkkeyboardfehlt"] = Check(z.RueckgabeTastaturFehlt),
            ["checkcablekeyboardvoll"] = Check(z.RueckgabeTastaturLadekabelVollstaendig),
            ["checkcablekeyboardschaden"] = Check(z.RueckgabeTastaturLadekabelSchaden),
            ["checkcablekeyboardfehlt"] = Check(z.RueckgabeTastaturLadekabelFehlt),
            ["checkcableipadvoll"] = Check(z.RueckgabeLadekabelVollstaendig),
            ["checkcableipadschaden"] = Check(z.RueckgabeLadekabelSchaden),
            ["checkcableipadfehlt"] = Check(z.RueckgabeLadekabelFehlt),
            ["checkadaptervoll"] = Check(z.RueckgabeNetzteilVollstaendig),
            ["checkadapterschaden"] = Check(z.RueckgabeNetzteilSchaden),
            ["checkadapterfehlt"] = Check(z.RueckgabeNetzteilFehlt),
            ["checkpenvoll"] = Check(z.RueckgabeStiftVollstaendig),
            ["checkpenschaden"] = Check(z.RueckgabeStiftSchaden),
            ["checkpenfehlt"] = Check(z.RueckgabeStiftFehlt),
            ["checkpencablevoll"] = Check(z.RueckgabeStiftLadekabelVollstaendig),
            ["checkpencableschaden"] = Check(z.RueckgabeStiftLadekabelSchaden),
            ["checkpencablefehlt"] = Check(z.RueckgabeStiftLadekabelFehlt),
            ["checkpanzerglasvoll"] = Check(z.RueckgabePanzerglasVollstaendig),
            ["checkpanzerglasschaden"] = Check(z.RueckgabePanzerglasSchaden),
            ["checkpanzerglasfehlt"] = Check(z.RueckgabePanzerglasFehlt)
        };

        using var stream = new MemoryStream();
        await stream.WriteAsync(templateBytes);
        stream.Position = 0;
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Update, true))
        {
            var entry = archive.GetEntry("word/document.xml")
                ?? archive.GetEntry("word\\document.xml")
                ?? throw new InvalidOperationException("Ungültige Word-Vorlage: word/document.xml fehlt.");

            XDocument document;
            await using (var entryStream = entry.Open())
            {
                document = await XDocument.LoadAsync(entryStream, LoadOptions.PreserveWhitespace, CancellationToken.None);
            }

            // Only content controls are filled here, so any {{...}} text in this template stays as
            // written.
            FillContentControls(document, values);

            entry.Delete();
            var newEntry = archive.CreateEntry("word/document.xml", CompressionLevel.Optimal);
            await using (var writeStream = newEntry.Open())
            {
                await document.SaveAsync(writeStream, SaveOptions.DisableFormatting, CancellationToken.None);
            }
        }

        // The date part follows the same fallback as the printed return date.
        var fileName = BuildStandardFileName(
            "Rueckgabeschein",
            z.Kullanici.AdSoyad,
            z.Kullanici.Schuljahr ?? schule?.Schuljahr,
            z.Kullanici.Klasse,
            z.Tablet.SeriNo,
            z.IadeTarihi ?? DateTime.Now,
            "docx");
        return new WordTemplateResult(stream.ToArray(), fileName);
    }


    /// <summary>
    /// W is the WordprocessingML main namespace for all w: elements; XmlNs is the XML namespace
    /// used for the xml:space attribute.
    /// </summary>
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace XmlNs = "http://www.w3.org/XML/1998/namespace";

    /// <summary>
    /// Works one w:t element at a time, so a token is only replaced when it lies wholly within a
    /// single text node. Keys not in the dictionary stay as literal text.
    /// </summary>
    private static void ReplaceTraegerTokens(XDocument document, IReadOnlyDictionary<string, string> tokens)
    {
        foreach (var text in document.Descendants(W + "t"))
        {
            var value = text.Value;
            // Text nodes without "{{" cannot hold a token and are skipped without running any
            // replacement.
            if (!value.Contains("{{")) continue;

            foreach (var (key, replacement) in tokens)
                value = value.Replace("{{" + key + "}}", replacement);

            text.Value = value;
        }
    }

    /// <summary>
    /// The sdt list is materialized first because the cell case replaces elements while iterating.
    /// A control is handled only if the w:val of its first w:tag is a key in values. Its content
    /// decides the shape: a table cell, a block-level paragraph, or otherwise inline runs.
    /// </summary>
    private static void FillContentControls(XDocument document, IReadOnlyDictionary<string, string> values)
    {
        foreach (var sdt in document.Descendants(W + "sdt").ToList())
        {
            var properties = sdt.Element(W + "sdtPr");
            var tag = properties?.Elements(W + "tag").FirstOrDefault()?.Attribute(W + "val")?.Value;
            if (string.IsNullOrWhiteSpace(tag) || !values.TryGetValue(tag, out var value)) continue;

            var content = sdt.Element(W + "sdtContent");
            if (content is null) continue;

            // A paragraph is only looked up when the content holds no cell, so the two branches
            // exclude each other.
            var cell = content.Element(W + "tc");
            var paragraph = cell is null ? content.Element(W + "p") : null;

            if (cell is not null)
            {
                // The cell case fills the cell, deep-copies it and puts the copy in place of the
                // whole sdt, which removes the control and keeps the cell. Word 2010 paraId and
                // textId attributes are stripped from the copied paragraphs, so they carry no ids
                // from the replaced cell.
                SetCellText(cell, value);
                var clone = new XElement(cell);
                foreach (var clonedParagraph in clone.Descendants(W + "p").ToList())
                {
                    clonedParagraph.Attribute(W14Namespace + "paraId")?.Remove();
                    clonedParagraph.Attribute(W14Namespace + "textId")?.Remove();
                }
                sdt.ReplaceWith(clone);
            }
            else if (paragraph is not null)
            {
                // The first run's rPr is read before the runs are removed; the lazily created runs
                // then copy it, keeping the template's formatting. Only the first paragraph of the
                // content is rewritten. Removing showingPlcHdr stops the control from marking its
                // content as placeholder text.
                var rPr = paragraph.Elements(W + "r").FirstOrDefault()?.Element(W + "rPr");
                paragraph.Elements(W + "r").Remove();
                paragraph.Add(CreateRuns(value, rPr));
                properties?.Element(W + "showingPlcHdr")?.Remove();
            }
            else
            {
                // RunProperties aus dem SDT oder dem ersten Run übernehmen.
                var rPr = properties?.Element(W + "rPr") ?? content.Elements(W + "r").FirstOrDefault()?.Element(W + "rPr");
                // Here the whole content is cleared, including any non-run nodes, before the new
                // runs are added.
                content.RemoveNodes();
                content.Add(CreateRuns(value, rPr));
                properties?.Element(W + "showingPlcHdr")?.Remove();
            }
        }
    }

    /// <summary>
    /// Keeps only the last direct paragraph of the cell, with its paragraph properties, and
    /// rewrites its runs using the first run's formatting. For example, with three paragraphs the
    /// first two are removed. A cell without paragraphs gets a new, unformatted one.
    /// </summary>
    private static void SetCellText(XElement cell, string value)
    {
        var paragraphs = cell.Elements(W + "p").ToList();
        if (paragraphs.Count == 0)
        {
            cell.Add(new XElement(W + "p", CreateRuns(value)));
            return;
        }
        var paragraph = paragraphs[^1];
        for (var i = 0; i < paragraphs.Count - 1; i++) paragraphs[i].Remove();
        var rPr = paragraph.Elements(W + "r").FirstOrDefault()?.Element(W + "rPr");
        paragraph.Elements(W + "r").Remove();
        paragraph.Add(CreateRuns(value, rPr));
    }

    /// <summary>
    /// Splits the value into lines after turning CRLF into LF; a lone CR is not split. Each line
    /// becomes a run whose w:t keeps spaces via xml:space="preserve", and a w:br run goes between
    /// lines. For example, "a\nb" gives three runs: text a, a break, text b. A null or empty value
    /// gives one run with empty text.
    /// </summary>
    private static IEnumerable<XElement> CreateRuns(string value, XElement? rPr = null)
    {
        var lines = (value ?? string.Empty).Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0)
            {
                yield return new XElement(W + "r",
                    CloneRpr(rPr),
                    new XElement(W + "br"));
            }

            yield return new XElement(W + "r",
                CloneRpr(rPr),
                new XElement(W + "t", new XAttribute(XmlNs + "space", "preserve"), lines[i]));
        }
    }

    /// <summary>
    /// Each run gets its own copy of the formatting; with null, runs are created without rPr.
    /// </summary>
    private static XElement? CloneRpr(XElement? rPr) => rPr is null ? null : new XElement(rPr);

    private static readonly XNamespace W14Namespace = "http://schemas.microsoft.com/office/word/2010/wordml";

    /// <summary>
    /// Joins only non-blank parts with one space. For example, (null, "Ort") gives "Ort", and two
    /// blanks give "".
    /// </summary>
    private static string JoinPlzOrt(string? plz, string? ort)
        => string.Join(" ", new[] { plz, ort }.Where(x => !string.IsNullOrWhiteSpace(x)));

    /// <summary>
    /// Ticked boxes get a check mark; unticked ones get an empty string, which clears the control's
    /// placeholder.
    /// </summary>
    private static string Check(bool value) => value ? "✓" : string.Empty;

    /// <summary>
    /// Replaces each character that is invalid in file names on the current platform with '-', then
    /// trims dashes and spaces at both ends. For example, "A/B" becomes "A-B" and "/x/" becomes
    /// "x".
    /// </summary>
    private static string MakeSafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(value.Select(ch => invalid.Contains(ch) ? '-' : ch).ToArray());
        return cleaned.Trim('-', ' ');
    }

    /// <summary>
    /// Blank parts are dropped both before and after cleaning, so no empty segments or double
    /// dashes come from missing values. The rest are joined with '-', and a leading dot on the
    /// extension is removed. For example, ("Leihvertrag", "A/B", null, "5a", "X1", date, ".docx")
    /// gives "Leihvertrag-A-B-5a-X1-yyyyMMdd.docx", with the date's digits in place of yyyyMMdd.
    /// </summary>
    private static string BuildStandardFileName(
        string prefix,
        string name,
        string? schuljahr,
        string? klasse,
        string seriennummer,
        DateTime date,
        string extension)
    {
        var parts = new[]
            {
                prefix,
                name,
                schuljahr,
                klasse,
                seriennummer,
                date.ToString("yyyyMMdd")
            }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => MakeSafeFileName(part!.Trim()))
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .ToArray();

        var fileName = string.Join("-", parts);
        return $"{fileName}.{extension.TrimStart('.')}";
    }
}
