/*
 * Declares the entity classes mapped by AppDbContext: tablets, people (Kullanici) and teachers
 * (Lehrkraft), assignments (Zimmet) linking a tablet to a person, contracts and photos per
 * assignment, files attached to a tablet, person or teacher, tablet status and report histories,
 * school settings, classes and stored documents. Most classes are plain property bags whose
 * initializers set defaults such as an active flag, a starting status or the local creation time.
 * NotMapped properties have no column and hold counts that stay 0 unless code sets them after
 * loading. JsonIgnore on back-references keeps System.Text.Json from looping between an assignment
 * and its tablet or person.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace LeiheVerwaltung.Models
{
    /// <summary>
    /// Typ carries a unique index, so each type has at most one document. Content may sit inline in
    /// Datei or be referenced through Speicherpfad, and both are optional.
    /// </summary>
    public class Dokument
    {
        public int Id { get; set; }
        public string Typ { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Version { get; set; }
        public byte[]? Datei { get; set; }
        public string? Speicherpfad { get; set; }
        public string? Dateiname { get; set; }
        public string? ContentType { get; set; }
        public DateTime? HochgeladenAm { get; set; }
    }

    /// <summary>
    /// Links a stored file to a tablet, a person or a teacher through three nullable keys.
    /// ContentType falls back to the generic binary type when no other type is given.
    /// </summary>
    public class EntitaetDatei
    {
        public int Id { get; set; }
        public int? TabletId { get; set; }
        public int? KullaniciId { get; set; }
        public int? LehrkraftId { get; set; }
        public string Dateiname { get; set; } = "";
        public string ContentType { get; set; } = "application/octet-stream";
        public string Speicherpfad { get; set; } = "";
        public string? DataHash { get; set; }
        /// <summary>
        /// The initializer reads the local clock when the object is constructed, not when it is
        /// saved. EF Core overwrites the value with the stored one when it loads a row.
        /// </summary>
        public DateTime ErstelltAm { get; set; } = DateTime.Now;
        public Tablet? Tablet { get; set; }
        public Kullanici? Kullanici { get; set; }
        public Lehrkraft? Lehrkraft { get; set; }
    }

    public class Kullanici
    {
        public int Id { get; set; }
        public int? LehrkraftId { get; set; }
        public string? Vorname { get; set; }
        public string? Nachname { get; set; }
        public string? Schule { get; set; }
        public string? Klasse { get; set; }
        public string? AbgangsKlasse { get; set; }
        public DateTime? AbgangsDatum { get; set; }
        /// <summary>
        /// Kept out of JSON output, so serialized people carry only AbgangsDatum.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public DateTime? EigenesAbgangsDatum { get; set; }
        public bool AbgangsDatumVonKlasse { get; set; }
        public bool AbgangsDatumVonRueckgabe { get; set; }
        public bool AbgangAusstehend { get; set; }
        public DateTime? LoeschenAm { get; set; }
        public string? Schuljahr { get; set; }
        /// <summary>
        /// AdSoyad is non-null and starts empty, while Vorname and Nachname are optional. Typ
        /// starts as Schüler.
        /// </summary>
        public string AdSoyad { get; set; } = "";
        public string Typ { get; set; } = "Schüler";
        public string? Strasse { get; set; }
        public string? Plz { get; set; }
        public string? Ort { get; set; }
        // Erziehungsberechtigter
        public string? Sorgeberechtigter { get; set; }
        public string? SorgeberechtigterVorname { get; set; }
        public string? SorgeberechtigterNachname { get; set; }
        public bool SorgeberechtigterHatAbweichendeAdresse { get; set; }
        public string? SorgeberechtigterStrasse { get; set; }
        public string? SorgeberechtigterPlz { get; set; }
        public string? SorgeberechtigterOrt { get; set; }
        public string? Telefon { get; set; }
        public string? Email { get; set; }
        public string? Notlar { get; set; }
        public DateTime EklenmeTarihi { get; set; } = DateTime.Now;
        /// <summary>
        /// Ignored in JSON because Zimmet.Kullanici is serialized. Writing an assignment emits its
        /// person, and skipping this collection stops that person from emitting the assignment
        /// again.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public ICollection<Zimmet> Zimmetler { get; set; } = new List<Zimmet>();
        /// <summary>
        /// This count has no column. It is 0 after loading unless code fills it in.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public int DateiAnzahl { get; set; }
    }
    public class Lehrkraft
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string? Vorname { get; set; }
        public string? Nachname { get; set; }
        public string? Email { get; set; }
        public string? Faecher { get; set; }
        public string? Telefon { get; set; }
        /// <summary>
        /// Teachers start out active when constructed.
        /// </summary>
        public bool Aktiv { get; set; } = true;
        public DateTime? AbgangsDatum { get; set; }
        public DateTime? LoeschenAm { get; set; }
        public DateTime AngelegtAm { get; set; } = DateTime.Now;
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public int DateiAnzahl { get; set; }
    }

    public class Schuleinstellungen
    {
        /// <summary>
        /// Id defaults to 1, the key of the seeded settings row, so a new instance targets that
        /// row. Adding a second instance without another Id would clash on the primary key.
        /// </summary>
        public int Id { get; set; } = 1;
        public string Schulname { get; set; } = "";
        public string? Schultyp { get; set; }
        public string? Schuljahr { get; set; }
        public int VertragJahr { get; set; }
        public int VertragZaehler { get; set; }
        public string? Strasse { get; set; }
        public string? Plz { get; set; }
        public string? Ort { get; set; }
        public string? Schulleitung { get; set; }
        public string? Telefon { get; set; }
        public string? Email { get; set; }
        public string? NutzungsbedingungenVersion { get; set; }
        public string? Notizen { get; set; }
        // Backup-Einstellungen
        public bool BackupEnabled { get; set; }
        public string? BackupPath { get; set; }
        // Datenaufbewahrung
        public int? AufbewahrungSchuelerJahre { get; set; }
        public int? AufbewahrungAuditJahre { get; set; }
        public int? AufbewahrungBackupJahre { get; set; }
        // Träger-Feldler
        public string? TraegerName { get; set; }
        public string? TraegerVertreter { get; set; }
        public string? TraegerZusatz { get; set; }
        public string? TraegerStrasse { get; set; }
        public string? TraegerPlz { get; set; }
        public string? TraegerOrt { get; set; }
        // Zusatzhinweis zum Vertrag
        public string? ZusatzhinweisVertrag { get; set; }
        // Letzte einmalige Versetzung
        public string? LetzteVersetzungFuer { get; set; }
        public DateTime? LetzteVersetzungAm { get; set; }
        public DateTime? SchuljahresEnde { get; set; }
    }

    public class Tablet
    {
        public int Id { get; set; }
        public string SeriNo { get; set; } = "";
        public string Marka { get; set; } = "";
        public string Model { get; set; } = "";
        /// <summary>
        /// SeriNo and LagerplatzNr both carry unique indexes. LagerplatzNr is nullable, so a tablet
        /// may have no storage number.
        /// </summary>
        public int? LagerplatzNr { get; set; }
        /// <summary>
        /// New tablets start with the status Im Lager.
        /// </summary>
        public string Durum { get; set; } = "Im Lager";
        public string? Notlar { get; set; }
        public string? Nutzungstyp { get; set; }
        public string? ProblemStatus { get; set; }
        public DateTime? GemeldetAm { get; set; }
        public string? GemeldetNotiz { get; set; }
        public string? TicketNr { get; set; }
        public DateTime EklenmeTarihi { get; set; } = DateTime.Now;
        /// <summary>
        /// Ignored in JSON so that serializing a Zimmet, which includes its Tablet, does not
        /// recurse back into the tablet's assignments.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public ICollection<Zimmet> Zimmetler { get; set; } = new List<Zimmet>();
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public int DateiAnzahl { get; set; }
    }

    public class TabletGemeldetVerlauf
    {
        public int Id { get; set; }
        public int TabletId { get; set; }
        public DateTime GemeldetAm { get; set; }
        public string? Notiz { get; set; }
        /// <summary>
        /// A report row whose GeloestAm is null has no resolution time recorded.
        /// </summary>
        public DateTime? GeloestAm { get; set; }
        public string? NachDurum { get; set; }
        [System.Text.Json.Serialization.JsonIgnore]
        public Tablet? Tablet { get; set; }
    }

    public class TabletStatusLog
    {
        public int Id { get; set; }
        public int TabletId { get; set; }
        /// <summary>
        /// VonDurum is nullable, while NachDurum is required and starts empty, so an entry can
        /// exist without a previous status.
        /// </summary>
        public string? VonDurum { get; set; }
        public string NachDurum { get; set; } = "";
        public DateTime Timestamp { get; set; }
        public string? Notiz { get; set; }
        public int? KullaniciId { get; set; }
        [System.Text.Json.Serialization.JsonIgnore]
        public Tablet? Tablet { get; set; }
        /// <summary>
        /// Not ignored in JSON, so a serialized log entry carries the person, whose assignment
        /// collection is itself skipped. The key becomes null when that person is deleted.
        /// </summary>
        public Kullanici? Kullanici { get; set; }
    }

    /// <summary>
    /// Class names carry a unique index, so no two classes can share a short name, and a new class
    /// starts active.
    /// </summary>
    public class Schulklasse
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";            // Klassenkürzel
        public int? LehrkraftId { get; set; }             // Klassenlehrer
        public string? Klassenleitung { get; set; }       // Klassenleitung (Freitext, z.B. Lehrkraft)
        public string? Stufe { get; set; }
        public string? Gruppe { get; set; }
        public string? Spitzname { get; set; }            // Spitzname der Klasse
        public string? Schuljahr { get; set; }
        public string? Notizen { get; set; }
        public bool Aktiv { get; set; } = true;
        public DateTime? AbgangsDatum { get; set; }
        public DateTime AngelegtAm { get; set; } = DateTime.Now;
    }


    /// <summary>
    /// ZimmetId and Vertragsnummer each carry a unique index: an assignment has at most one
    /// contract, and no two contracts share a number. The document bytes are stored inline in
    /// DocxInhalt.
    /// </summary>
    public class Vertrag
    {
        public int Id { get; set; }
        public int ZimmetId { get; set; }
        public string? Vertragsnummer { get; set; }
        public string Dateiname { get; set; } = "";
        public byte[]? DocxInhalt { get; set; }
        public string? DocxDateiname { get; set; }
        public string? NutzungsbedingungenVersion { get; set; }
        public DateTime ErstelltAm { get; set; } = DateTime.Now;
        public DateTime AktualisiertAm { get; set; } = DateTime.Now;
        public Zimmet? Zimmet { get; set; }
    }

    public class Zimmet
    {
        public int Id { get; set; }
        public int TabletId { get; set; }
        public int KullaniciId { get; set; }
        public string? KlasseBeiAusgabe { get; set; }
        public DateTime ZimmetTarihi { get; set; } = DateTime.Now;
        /// <summary>
        /// IadeTarihi stays null until set, while ZimmetTarihi defaults to the local time at
        /// construction.
        /// </summary>
        public DateTime? IadeTarihi { get; set; }
        /// <summary>
        /// Aktif starts true, so inserting a new assignment for a tablet that already has an active
        /// one violates IX_Zimmetler_ActiveTablet. The earlier row must no longer be active in the
        /// database when the new row is inserted.
        /// </summary>
        public bool Aktif { get; set; } = true;
        public string? Notlar { get; set; }
        /// <summary>
        /// There are eight Hat flags, one per accessory. The same eight accessories reappear in
        /// each of the three Rueckgabe groups below, for 32 accessory flags in all.
        /// </summary>
        public bool HatHuelle { get; set; }
        public bool HatTastatur { get; set; }
        public bool HatTastaturLadekabel { get; set; }
        public bool HatLadekabel { get; set; }
        public bool HatNetzteil { get; set; }
        public bool HatStift { get; set; }
        public bool HatStiftLadekabel { get; set; }
        public bool HatPanzerglas { get; set; }
        public string? Gerätezustand { get; set; }
        public string? TabletDurumBeiRueckgabe { get; set; }
        public string? RueckgabeBeschreibung { get; set; }
        public string? RueckgabeNotlar { get; set; }
        /// <summary>
        /// RueckgabeOffen is a separate column from Aktif and IadeTarihi, and the model does not
        /// tie them together.
        /// </summary>
        public bool RueckgabeOffen { get; set; }

        // Rückgabe-Zustand: Vollzählig?
        public bool RueckgabeHuelleVollstaendig { get; set; }
        public bool RueckgabeTastaturVollstaendig { get; set; }
        public bool RueckgabeTastaturLadekabelVollstaendig { get; set; }
        public bool RueckgabeLadekabelVollstaendig { get; set; }
        public bool RueckgabeNetzteilVollstaendig { get; set; }
        public bool RueckgabeStiftVollstaendig { get; set; }
        public bool RueckgabeStiftLadekabelVollstaendig { get; set; }
        public bool RueckgabePanzerglasVollstaendig { get; set; }
        // Rückgabe-Zustand: Beschädigt?
        public bool RueckgabeHuelleSchaden { get; set; }
        public bool RueckgabeTastaturSchaden { get; set; }
        public bool RueckgabeTastaturLadekabelSchaden { get; set; }
        public bool RueckgabeLadekabelSchaden { get; set; }
        public bool RueckgabeNetzteilSchaden { get; set; }
        public bool RueckgabeStiftSchaden { get; set; }
        public bool RueckgabeStiftLadekabelSchaden { get; set; }
        public bool RueckgabePanzerglasSchaden { get; set; }
        // Rückgabe-Zustand: Fehlt?
        public bool RueckgabeHuelleFehlt { get; set; }
        public bool RueckgabeTastaturFehlt { get; set; }
        public bool RueckgabeTastaturLadekabelFehlt { get; set; }
        public bool RueckgabeLadekabelFehlt { get; set; }
        public bool RueckgabeNetzteilFehlt { get; set; }
        public bool RueckgabeStiftFehlt { get; set; }
        public bool RueckgabeStiftLadekabelFehlt { get; set; }
        public bool RueckgabePanzerglasFehlt { get; set; }
        /// <summary>
        /// Both navigations are serialized with the assignment. Their own Zimmetler collections are
        /// JSON-ignored, which ends the cycle.
        /// </summary>
        public Tablet? Tablet { get; set; }
        public Kullanici? Kullanici { get; set; }
        /// <summary>
        /// Photo count with no column; it is 0 unless code sets it after a query.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public int FotoAnzahl { get; set; }
    }

    /// <summary>
    /// Daten is declared non-nullable and starts as an empty array, while Speicherpfad is optional.
    /// The row is deleted by cascade with its assignment, and ContentType assumes JPEG unless set.
    /// </summary>
    public class ZimmetBild
    {
        public int Id { get; set; }
        public int ZimmetId { get; set; }
        public byte[] Daten { get; set; } = Array.Empty<byte>();
        public string ContentType { get; set; } = "image/jpeg";
        public string? Speicherpfad { get; set; }
        public string? DataHash { get; set; }
        public DateTime ErstelltAm { get; set; } = DateTime.Now;
        public Zimmet? Zimmet { get; set; }
    }
}
