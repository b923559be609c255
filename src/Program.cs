/*
 * Starts a local tablet-lending web application and its desktop window. A crash handler is
 * installed first, and a second start hands off to an instance that already answers on port 5000.
 * Main then picks a data folder, prepares a passphrase wrapped with DPAPI, encrypts an older
 * plaintext database if it finds one, and registers the services. Next it brings the SQLite schema
 * up to date with repeatable SQL and builds a pipeline of cache, origin, license and session
 * checks in front of the API and the static frontend. The helpers below do key storage, database
 * migration, folder lookup, data copying and process handling, and Main calls them in an order
 * where each step uses files the previous step created.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SQLitePCL;
using LeiheVerwaltung.Data;
using LeiheVerwaltung.Models;
using LeiheVerwaltung.Services;
using System.Security.Cryptography;
using System.Diagnostics;

/// <summary>
/// Main runs the startup helpers in a fixed order, and every member here is static, so no instance
/// state is shared between them.
/// </summary>
internal class Program
{
    /// <summary>
    /// Before each major step Main updates startupStage, so a crash report names the phase that was
    /// running when it failed.
    /// </summary>
    static async Task Main(string[] args)
    {
        // Startfehler nach <Programmordner>\LeihManager-startup.log (ersatzweise in den
        // Temp-Ordner) schreiben und als Fehlermeldung anzeigen (statt stillem Verschwinden).
        string startupLogPath = Path.Combine(AppContext.BaseDirectory, "LeihManager-startup.log");
        // The UnhandledException lambda below captures this local variable, so each later
        // assignment changes what a crash report shows. For example, a failure inside
        // ErmittleDatenwurzel is logged as "Phase: Datenordner bestimmen".
        string startupStage = "Initialisierung";
        // The handler is registered before anything else, including the SQLite provider setup, so
        // failures in every later startup step leave a log entry and a message box.
        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
        {
            // Each entry holds an ISO 8601 round-trip timestamp, the current phase and the full
            // exception text, and ends with a blank line that separates it from the next entry in
            // the appended file.
            string details = $"{DateTime.Now:O}{Environment.NewLine}Phase: {startupStage}{Environment.NewLine}{eventArgs.ExceptionObject}{Environment.NewLine}{Environment.NewLine}";
            // The log goes to the program folder first; if that write throws, the same text is
            // appended to a file of the same name in the temp folder, and a failure there is
            // dropped.
            try { File.AppendAllText(startupLogPath, details); }
            catch
            {
                try
                {
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), "LeihManager-startup.log"), details);
                }
                catch { }
            }
            // Showing the dialog is wrapped separately so that a failure to display UI does not
            // raise a second exception inside the handler, and the log entry is already written by
            // then.
            try
            {
                System.Windows.Forms.MessageBox.Show(
                    $"LeihManager konnte nicht gestartet werden.{Environment.NewLine}Phase: {startupStage}{Environment.NewLine}{Environment.NewLine}{eventArgs.ExceptionObject}",
                    "LeihManager - Startfehler",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
            catch { }
        };
        // The native SQLite provider must be chosen before any SqliteConnection is opened in this
        // process. The sqlite3mc build chosen here is what lets the Password keyword in the
        // connection strings below encrypt and open the database.
        SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_sqlite3mc());

        // --- Einzelinstanz-Schutz ---
        // Wenn schon eine Instanz läuft (z.B. nach versehentlichem
        // Doppelklick): bestehendes Fenster nach vorn holen und beenden.
        startupStage = "Laufende Instanz pruefen";
        // Another instance counts as running only if it answers HTTP on port 5000. In that case
        // its window is brought forward and this process returns before it touches the data
        // folder, the database or the port.
        if (IstBereitsLaufendeInstanz())
        {
            TrageStartlogEin("Laufende Instanz erkannt -> vorhandenes Fenster");
            BringBestehendesFensterNachVorn();
            return;
        }
        TrageStartlogEin("Keine laufende Instanz -> starte neu");

        // Andere Prozesse mit demselben Namen, die nicht antworten, werden
        // zuerst geordnet und notfalls hart beendet.
        startupStage = "Vorherige Instanz beenden";
        // This is reached only when the probe above got no success answer, so any other process
        // with the same executable name is treated as not responding and is shut down before this
        // one binds the port.
        BeendeVorherigeInstanz();

        // Programmordner bestehen separat von veränderlichen Daten. Die Daten-
        // wurzel wird vor dem Host gewählt, damit Schlüssel, Datenbank und
        // Uploads konsistent an einem gemeinsam beschreibbaren Ort bleiben.
        startupStage = "Programmordner bestimmen";
        // appRoot is the folder that holds wwwroot. It is also where the data-folder marker file
        // lives and where older data may still be found for copying.
        string appRoot = ErmittleProgrammordner();
        string wwwroot = Path.Combine(appRoot, "wwwroot");
        startupStage = "Datenordner bestimmen";
        // ErmittleDatenwurzel runs outside the candidate loop below, so its exceptions, such as a
        // cancelled folder dialog, go straight to the crash handler.
        string dataRoot = ErmittleDatenwurzel(appRoot);

        // The preferred root comes first, then Documents\LeihManager, then
        // LocalAppData\LeihManager\Daten. Entries are compared case-insensitively, as Windows
        // paths are, so if the preferred root already equals a fallback, the list has only two
        // entries.
        List<string> dataRootCandidates = new() { dataRoot };
        foreach (string candidate in new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LeihManager"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LeihManager", "Daten")
        })
        {
            if (!dataRootCandidates.Contains(candidate, StringComparer.OrdinalIgnoreCase))
                dataRootCandidates.Add(candidate);
        }

        // These four values stay null until one candidate passes every preparation step, and the
        // null check after the loop decides whether startup can continue.
        string? dbPath = null, dpkeysPath = null, dbKeyPath = null, dbPassword = null;
        Exception? dataRootError = null;
        // Each candidate goes through copying, key loading, database checking and folder creation.
        // The first candidate where nothing throws wins and the loop stops. A failure keeps that
        // exception and moves to the next candidate, and folders already created for the failed
        // candidate remain on disk.
        foreach (string candidate in dataRootCandidates)
        {
            try
            {
                startupStage = "Vorhandene Daten uebernehmen";
                // Copying runs before the key is loaded so that a .dbkey carried over from the
                // program folder is used, rather than a freshly generated key that would not open
                // the copied database.
                KopiereBestehendeDaten(appRoot, candidate);
                string candidateDbPath = Path.Combine(candidate, "LeiheVerwaltung.db");
                string candidateDpkeysPath = Path.Combine(candidate, ".dpkeys");
                string candidateDbKeyPath = Path.Combine(candidate, ".dbkey");
                startupStage = "Datenbankschluessel laden";
                // The key must exist before the database check, because
                // VerifiziereUndMigriereDatenbank needs the passphrase to test or re-encrypt the
                // file.
                string candidateDbPassword = LadeOderErstelleDB_Key(candidateDbKeyPath);
                // A SqliteException during plaintext migration is only logged inside this call, so
                // such a candidate still counts as prepared and the loop does not try the next
                // one.
                VerifiziereUndMigriereDatenbank(candidateDbPath, candidateDbPassword);
                startupStage = "Datenschutzschluessel vorbereiten";
                // The key ring folder and the Uploads tree are created here, so they exist before
                // DataProtection, FileStorageService and BackupService are built with these paths.
                Directory.CreateDirectory(candidateDpkeysPath);
                startupStage = "Upload-Ordner vorbereiten";
                Directory.CreateDirectory(Path.Combine(candidate, "Uploads"));
                Directory.CreateDirectory(Path.Combine(candidate, "Uploads", "Dokumente"));
                Directory.CreateDirectory(Path.Combine(candidate, "Uploads", "ZimmetBilder"));
                Directory.CreateDirectory(Path.Combine(candidate, "Uploads", "EntitaetDateien"));
                // All five results are assigned together only after every step for this candidate
                // succeeded, so a half-prepared candidate never leaves some of them set.
                dataRoot = candidate;
                dbPath = candidateDbPath;
                dpkeysPath = candidateDpkeysPath;
                dbKeyPath = candidateDbKeyPath;
                dbPassword = candidateDbPassword;
                break;
            }
            catch (Exception ex) { dataRootError = ex; }
        }
        // If every candidate failed, the exception from the last attempt is thrown and reaches the
        // crash handler; the phase shown is the step in which that attempt failed.
        if (dbPath is null || dpkeysPath is null || dbKeyPath is null || dbPassword is null)
            throw dataRootError ?? new InvalidOperationException("Es konnte kein beschreibbarer Datenordner vorbereitet werden.");
        // The marker is rewritten with the root that was actually used, so a fallback candidate
        // chosen here becomes the first choice for ErmittleDatenwurzel on the next start. A failed
        // write is ignored, and the next start simply repeats the search.
        try
        {
            File.WriteAllText(
                Path.Combine(appRoot, "LeihManager-Datenordner.txt"),
                "LeihManagerDataRoot=" + dataRoot + Environment.NewLine);
        }
        catch { }

        startupStage = "Webanwendung starten";
        // Content root and web root come from ErmittleProgrammordner, so static files are found
        // both from a published folder and from a project folder during a build.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = appRoot,
            WebRootPath = wwwroot
        });
        if (!builder.Environment.IsDevelopment())
        {
            // Production: ausschliesslich localhost, nicht im Netz erreichbar.
            builder.WebHost.ConfigureKestrel(options =>
                options.Listen(System.Net.IPAddress.Loopback, 5000));
        }

        // Datenbank: SQLCipher-verschlüsselt, Verbindung an die Passphrase binden
        builder.Services.AddDbContext<AppDbContext>(opt =>
        {
            // Options lifetime is Scoped, so this builder runs for each new scope. Setting
            // Password makes every context connection open the file with the same passphrase that
            // the preparation loop verified.
            var csb = new SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Password = dbPassword
            };
            opt.UseSqlite(csb.ToString());
        }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);
        builder.Services.AddControllers();

        // Sofortmigration: alte plaintext-Dateien in DB → verschlüsselte Ablage
        var fileStorage = new FileStorageService(dataRoot, dbPassword);
        fileStorage.MigratePlaintextFiles();
        builder.Services.AddSingleton(fileStorage);
        // One SupportAccessService object is registered and also passed into the LicenseService
        // constructor, so both services share that instance.
        var supportAccess = new SupportAccessService(dataRoot);
        builder.Services.AddSingleton(supportAccess);
        builder.Services.AddSingleton<LicenseService>(new LicenseService(dataRoot, supportAccess, null, null));
        builder.Services.AddScoped<WordTemplateService>();
        // VertragService arbeitet pro Anfrage mit dem jeweiligen DbContext.
        builder.Services.AddScoped<VertragService>();
        builder.Services.AddSingleton<PdfService>();
        // The factory captures the chosen database path, the passphrase and the Uploads folder. It
        // runs on the first resolve, which happens in the startup scope below when the backup
        // schedule is configured.
        builder.Services.AddSingleton(_ => new BackupService(dbPath, dbPassword, Path.Combine(dataRoot, "Uploads")));
        // CORS nur fuer Entwicklung erforderlich (Vite dev server auf :5173)
        // In Production kommt Frontend von demselben localhost:5000 → gleiche Origin.
        builder.Services.AddCors(opt => opt.AddDefaultPolicy(policy =>
            policy.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader()));
        builder.Services.AddHttpContextAccessor();

        // --- Admin-Auth: Session-basiert, serverseitig ---
        builder.Services.AddScoped<AuditService>();

        // --- Speicherfrist-Bereinigung (DSGVO: Daten werden nach Ablauf gelöscht) ---
        builder.Services.AddHostedService<RetentionService>();

        // --- Update-Prüfung ---
        builder.Services.AddSingleton<UpdateState>();
        // The update checker is registered once as a singleton and then handed to the
        // hosted-service list through a factory, so the running background service and every
        // injected UpdateCheckService are the same object.
        builder.Services.AddSingleton<UpdateCheckService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<UpdateCheckService>());
        // Session-Cookies benötigen ein DataProtection-Provider. Die Schlüssel
        // liegen im Verzeichnis <Datenwurzel>\.dpkeys und sind per DPAPI geschützt.
        builder.Services.AddDistributedMemoryCache();
        // Keys are stored under the data root and encrypted with DPAPI. The fixed application name
        // keeps the key ring, and with it the session cookies, valid even when the content root
        // folder changes, because the default isolation is based on that path.
        builder.Services.AddDataProtection()
            .PersistKeysToFileSystem(new DirectoryInfo(dpkeysPath))
            .ProtectKeysWithDpapi()
            .SetApplicationName("LeiheVerwaltung");
        // Session-Cookie mit sicherem Verhalten:
        // - HttpOnly: kein JS-Zugriff
        // - IdleTimeout: 8 Stunden (Arbeitstag)
        // - IsEssential: ja; zum Anmelden erforderlich
        // - Secure: vom Host-Protokoll abhängig; localhost bleibt ohne HTTPS ausführbar,
        //   reale Anmeldungen nutzen nur dann Secure, wenn der Host HTTPS anbietet.
        builder.Services.AddSession(options =>
        {
            // A session expires after eight hours without a request; each request restarts that
            // idle period.
            options.IdleTimeout = TimeSpan.FromHours(8);
            options.Cookie.HttpOnly = true;
            options.Cookie.IsEssential = true;
            options.Cookie.Name = ".LeihManager.Session";
            options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
        });

        var app = builder.Build();

        // --- Datenbank immer auf aktuelles Schema bringen ---
        using (var scope = app.Services.CreateScope())
        {
            // FileStorageService is a singleton, so resolving it from this scope returns the same
            // instance that already ran MigratePlaintextFiles.
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            var dateiSpeicher = scope.ServiceProvider.GetRequiredService<FileStorageService>();
            // EnsureCreated builds the full current model only when the database has no tables
            // yet. On an existing database it does nothing, which is why every statement below
            // adds missing tables, columns and indexes on its own and can be repeated on every
            // start.
            db.Database.EnsureCreated();

            // Tabellen die EnsureCreated nicht anlegt (Migration auf bestehenden Datenbanken)
            db.Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS Schuleinstellungen (
    Id INTEGER NOT NULL CONSTRAINT PK_Schuleinstellungen PRIMARY KEY,
    Schulname TEXT NOT NULL,
    Strasse TEXT NULL,
    Plz TEXT NULL,
    Ort TEXT NULL,
    Schulleitung TEXT NULL,
    Telefon TEXT NULL,
    Email TEXT NULL,
    Notizen TEXT NULL,
    NutzungsbedingungenVersion TEXT NULL
);");
            // Every CREATE TABLE here uses IF NOT EXISTS, so on a database that EnsureCreated just
            // built these statements change nothing.
            db.Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS Schulklassen (
    Id INTEGER NOT NULL CONSTRAINT PK_Schulklassen PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    Stufe TEXT NULL,
    Gruppe TEXT NULL,
    Klassenleitung TEXT NULL,
    Aktiv INTEGER NOT NULL,
    Notizen TEXT NULL,
    AngelegtAm TEXT NOT NULL
);");
            // This is the older column layout of Vertraege. The alterBefehle list later adds
            // NutzungsbedingungenVersion and Vertragsnummer to it.
            db.Database.ExecuteSqlRaw(
                @"CREATE TABLE IF NOT EXISTS Vertraege (
    Id INTEGER NOT NULL CONSTRAINT PK_Vertraege PRIMARY KEY AUTOINCREMENT,
    ZimmetId INTEGER NOT NULL,
    ErstelltAm TEXT NOT NULL,
    AktualisiertAm TEXT NOT NULL,
    Dateiname TEXT NOT NULL,
    DocxInhalt BLOB NULL,
    DocxDateiname TEXT NULL,
    CONSTRAINT FK_Vertraege_Zimmetler_ZimmetId FOREIGN KEY (ZimmetId) REFERENCES Zimmetler (Id) ON DELETE CASCADE
);");
            // Settings-Zeile sicherstellen
            db.Database.ExecuteSqlRaw(@"INSERT OR IGNORE INTO Schuleinstellungen (Id, Schulname)
VALUES (1, '');");

            // Each status change row points at its tablet with ON DELETE CASCADE, so deleting a
            // tablet also removes its log; this holds only while foreign keys are enabled on the
            // connection.
            db.Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS TabletStatusLog (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    TabletId INTEGER NOT NULL,
    VonDurum TEXT NULL,
    NachDurum TEXT NOT NULL,
    Timestamp TEXT NOT NULL,
    Notiz TEXT NULL,
    CONSTRAINT FK_TabletStatusLog_Tabletler_TabletId
        FOREIGN KEY (TabletId) REFERENCES Tabletler (Id) ON DELETE CASCADE
);");

            // TabletGemeldetVerlauf keeps the history of reports per tablet with the same cascade
            // rule. Its NachDurum column is added later in alterBefehle.
            db.Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS TabletGemeldetVerlauf (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    TabletId INTEGER NOT NULL,
    GemeldetAm TEXT NOT NULL,
    Notiz TEXT NULL,
    GeloestAm TEXT NULL,
    CONSTRAINT FK_TabletGemeldetVerlauf_Tabletler_TabletId
        FOREIGN KEY (TabletId) REFERENCES Tabletler (Id) ON DELETE CASCADE
);");

            // Admin accounts store only a password hash. LetzterLogin is part of this definition
            // and is also in alterBefehle, for tables that were created before that column
            // existed.
            db.Database.ExecuteSqlRaw(
                @"CREATE TABLE IF NOT EXISTS AdminBenutzer (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    Benutzername TEXT NOT NULL,
    PasswordHash TEXT NOT NULL,
    ErstelltAm TEXT NOT NULL,
    LetzterLogin TEXT NULL
);");
            // The unique index lets only one admin row exist per user name.
            db.Database.ExecuteSqlRaw(
                @"CREATE UNIQUE INDEX IF NOT EXISTS IX_AdminBenutzer_Benutzername
ON AdminBenutzer (Benutzername);");

            // --- Audit-Log (Compliance) ---
            db.Database.ExecuteSqlRaw(
                @"CREATE TABLE IF NOT EXISTS AuditLog (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    Timestamp TEXT NOT NULL,
    Aktion TEXT NOT NULL,
    Entitaet TEXT NOT NULL,
    EntitaetId INTEGER NULL,
    Details TEXT NULL,
    AdminBenutzerId INTEGER NULL,
    CONSTRAINT FK_AuditLog_AdminBenutzer_AdminBenutzerId
        FOREIGN KEY (AdminBenutzerId) REFERENCES AdminBenutzer (Id) ON DELETE SET NULL
);");

            // Fehlende Indices für bessere Performance
            db.Database.ExecuteSqlRaw(
                @"CREATE UNIQUE INDEX IF NOT EXISTS IX_Schulklassen_Name
ON Schulklassen (Name);");
            // Unlike the two Tabletler indexes that follow, this statement is not inside a try, so
            // duplicate ZimmetId rows in Vertraege would stop startup here.
            db.Database.ExecuteSqlRaw(
                @"CREATE UNIQUE INDEX IF NOT EXISTS IX_Vertraege_ZimmetId
ON Vertraege (ZimmetId);");
            // Duplicate SeriNo values, or a missing Tabletler table, make CREATE UNIQUE INDEX
            // throw. The exception is swallowed and the index is simply absent until the data
            // allows it.
            try { db.Database.ExecuteSqlRaw(
                @"CREATE UNIQUE INDEX IF NOT EXISTS IX_Tabletler_SeriNo
ON Tabletler (SeriNo);"); } catch {}
            // Same handling for LagerplatzNr. SQLite treats NULLs as distinct in a unique index,
            // so any number of tablets may have no storage place.
            try { db.Database.ExecuteSqlRaw(
                @"CREATE UNIQUE INDEX IF NOT EXISTS IX_Tabletler_LagerplatzNr
ON Tabletler (LagerplatzNr);"); } catch {}

            // ALTER TABLE-Befehle einzeln (nicht auf einmal – ein Fehler bricht laut SQLite alle ab)
            var alterBefehle = new[]
            {
                "ALTER TABLE Schuleinstellungen ADD COLUMN NutzungsbedingungenVersion TEXT NULL;",
                "ALTER TABLE Kullanicilar ADD COLUMN SorgeberechtigterHatAbweichendeAdresse INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Kullanicilar ADD COLUMN Vorname TEXT NULL;",
                "ALTER TABLE Kullanicilar ADD COLUMN LoeschenAm TEXT NULL;",
                "ALTER TABLE Lehrkraefte ADD COLUMN AbgangsDatum TEXT NULL;",
                "ALTER TABLE Lehrkraefte ADD COLUMN LoeschenAm TEXT NULL;",
                "ALTER TABLE Kullanicilar ADD COLUMN Nachname TEXT NULL;",
                "ALTER TABLE Kullanicilar ADD COLUMN SorgeberechtigterVorname TEXT NULL;",
                "ALTER TABLE Kullanicilar ADD COLUMN SorgeberechtigterNachname TEXT NULL;",
                "ALTER TABLE Kullanicilar ADD COLUMN SorgeberechtigterStrasse TEXT NULL;",
                "ALTER TABLE Kullanicilar ADD COLUMN SorgeberechtigterPlz TEXT NULL;",
                "ALTER TABLE Kullanicilar ADD COLUMN SorgeberechtigterOrt TEXT NULL;",
                "ALTER TABLE Kullanicilar ADD COLUMN Telefon TEXT NULL;",
                "ALTER TABLE Kullanicilar ADD COLUMN Email TEXT NULL;",
                "ALTER TABLE Schulklassen ADD COLUMN Gruppe TEXT NULL;",
                "ALTER TABLE Schulklassen ADD COLUMN Spitzname TEXT NULL;",
                @"CREATE TABLE IF NOT EXISTS Lehrkraefte (
            Id INTEGER NOT NULL CONSTRAINT PK_Lehrkraefte PRIMARY KEY AUTOINCREMENT,
            Name TEXT NOT NULL,
            Email TEXT NULL,
            Faecher TEXT NULL,
            Telefon TEXT NULL,
            Aktiv INTEGER NOT NULL DEFAULT 1,
            AngelegtAm TEXT NOT NULL DEFAULT (datetime('now'))
        );",
                "ALTER TABLE Vertraege ADD COLUMN DocxInhalt BLOB NULL;",
                "ALTER TABLE Vertraege ADD COLUMN DocxDateiname TEXT NULL;",
                "UPDATE Vertraege SET DocxDateiname = NULL WHERE DocxInhalt IS NULL;",
                "ALTER TABLE Tabletler ADD COLUMN LagerplatzNr INTEGER NULL;",
                "ALTER TABLE Tabletler ADD COLUMN GemeldetAm TEXT NULL;",
                "ALTER TABLE Tabletler ADD COLUMN GemeldetNotiz TEXT NULL;",
                "ALTER TABLE Zimmetler ADD COLUMN TabletDurumBeiRueckgabe TEXT NULL;",
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabeBeschreibung TEXT NULL;",
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabeHuelleSchaden INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabeTastaturSchaden INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabeLadekabelSchaden INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabeNetzteilSchaden INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabeStiftSchaden INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE TabletGemeldetVerlauf ADD COLUMN NachDurum TEXT NULL;",
                "ALTER TABLE TabletStatusLog ADD COLUMN KullaniciId INTEGER NULL;",
                "ALTER TABLE Kullanicilar ADD COLUMN AusgeschiedenAm TEXT NULL;",
                // LetzterLogin für AdminBenutzer
                "ALTER TABLE AdminBenutzer ADD COLUMN LetzterLogin TEXT NULL;",
                // Feld für Ticket-Nr.
                "ALTER TABLE Tabletler ADD COLUMN TicketNr TEXT NULL;",
                "ALTER TABLE Schuleinstellungen ADD COLUMN Schultyp TEXT NULL;",
                "ALTER TABLE Schuleinstellungen ADD COLUMN Schuljahr TEXT NULL;",
                // Tabletter: Gemeldet/Defekt/In Bearbeitung aus Durum in eigenes ProblemStatus-Feld migrieren
                "ALTER TABLE Tabletler ADD COLUMN ProblemStatus TEXT NULL;",
                "UPDATE Tabletler SET ProblemStatus = Durum, Durum = 'Im Lager' WHERE Durum IN ('Gemeldet', 'Defekt', 'In Bearbeitung');",
                // Rückgabe: Spalten für fehlendes Zubehör
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabeHuelleFehlt INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabeTastaturFehlt INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabeLadekabelFehlt INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabeNetzteilFehlt INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabeStiftFehlt INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Schulklassen ADD COLUMN Schuljahr TEXT NULL;",
                "ALTER TABLE Kullanicilar ADD COLUMN Schuljahr TEXT NULL;",
                "ALTER TABLE Kullanicilar ADD COLUMN AbgangsKlasse TEXT NULL;",
                "ALTER TABLE Kullanicilar ADD COLUMN AbgangsDatum TEXT NULL;",
                "ALTER TABLE Schulklassen ADD COLUMN AbgangsDatum TEXT NULL;",
                // --- Speicherfristen (Aufbewahrung) ---
                "ALTER TABLE Schuleinstellungen ADD COLUMN AufbewahrungSchuelerJahre INTEGER NULL;",
                "ALTER TABLE Schuleinstellungen ADD COLUMN AufbewahrungZimmetJahre INTEGER NULL;",
                "ALTER TABLE Schuleinstellungen ADD COLUMN AufbewahrungAuditJahre INTEGER NULL;",
                "ALTER TABLE Schuleinstellungen ADD COLUMN AufbewahrungBackupJahre INTEGER NULL;",
                // --- Schulträger ---
                "ALTER TABLE Schuleinstellungen ADD COLUMN TraegerName TEXT NULL;",
                "ALTER TABLE Schuleinstellungen ADD COLUMN TraegerVertreter TEXT NULL;",
                "ALTER TABLE Schuleinstellungen ADD COLUMN TraegerZusatz TEXT NULL;",
                "ALTER TABLE Schuleinstellungen ADD COLUMN TraegerStrasse TEXT NULL;",
                "ALTER TABLE Schuleinstellungen ADD COLUMN TraegerPlz TEXT NULL;",
                "ALTER TABLE Schuleinstellungen ADD COLUMN TraegerOrt TEXT NULL;",
                "ALTER TABLE Schuleinstellungen ADD COLUMN ZusatzhinweisVertrag TEXT NULL;",
                "ALTER TABLE Schuleinstellungen ADD COLUMN LetzteVersetzungFuer TEXT NULL;",
                "ALTER TABLE Schuleinstellungen ADD COLUMN LetzteVersetzungAm TEXT NULL;",
                "ALTER TABLE Schuleinstellungen ADD COLUMN LetzteKlassenstufe INTEGER NULL;",
                "ALTER TABLE Schuleinstellungen ADD COLUMN SchuljahresEnde TEXT NULL;",
                // --- Zimmet: Klasse zum Ausgabezeitpunkt einfrieren ---
                "ALTER TABLE Zimmetler ADD COLUMN KlasseBeiAusgabe TEXT NULL;",
                // --- Vertrag: vertragsrelevanter Versionsstand der Hausordnung ---
                "ALTER TABLE Vertraege ADD COLUMN NutzungsbedingungenVersion TEXT NULL;",
                // --- Dokumente (Puffer für Vorlagen-Upload) ---
                @"CREATE TABLE IF NOT EXISTS Dokumente (
            Id INTEGER NOT NULL CONSTRAINT PK_Dokumente PRIMARY KEY AUTOINCREMENT,
            Typ TEXT NOT NULL,
            Name TEXT NOT NULL,
            Version TEXT NULL,
            Datei BLOB NULL,
            Speicherpfad TEXT NULL,
            Dateiname TEXT NULL,
            ContentType TEXT NULL,
            HochgeladenAm TEXT NULL
        );",
                "CREATE UNIQUE INDEX IF NOT EXISTS IX_Dokumente_Typ ON Dokumente (Typ);",
                // --- Tastatur mit Ladekabel ---
                "ALTER TABLE Zimmetler ADD COLUMN HatTastaturLadekabel INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Zimmetler ADD COLUMN HatStiftLadekabel INTEGER NOT NULL DEFAULT 0;",
                // --- Panzerglas ---
                "ALTER TABLE Zimmetler ADD COLUMN HatPanzerglas INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabeTastaturLadekabelSchaden INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabeTastaturLadekabelFehlt INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabeStiftLadekabelSchaden INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabeStiftLadekabelFehlt INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabePanzerglasVollstaendig INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabePanzerglasSchaden INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabePanzerglasFehlt INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabeNotlar TEXT NULL;",
                // --- Rückgabe: Einzelkomponenten als vollständig übergeben dokumentieren ---
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabeHuelleVollstaendig INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabeTastaturVollstaendig INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabeTastaturLadekabelVollstaendig INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabeLadekabelVollstaendig INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabeNetzteilVollstaendig INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabeStiftVollstaendig INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabeStiftLadekabelVollstaendig INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Zimmetler ADD COLUMN RueckgabeOffen INTEGER NOT NULL DEFAULT 0;",
                // --- Mehrere Bilder pro Zimmet + DataHash für Deduplizierung ---
                @"CREATE TABLE IF NOT EXISTS ZimmetBilder (Id INTEGER PRIMARY KEY AUTOINCREMENT, ZimmetId INTEGER NOT NULL REFERENCES Zimmetler(Id) ON DELETE CASCADE, Daten BLOB NOT NULL, Speicherpfad TEXT NULL, ContentType TEXT NOT NULL DEFAULT 'image/jpeg', DataHash TEXT NULL, ErstelltAm TEXT NOT NULL DEFAULT (datetime('now')));",
                "ALTER TABLE ZimmetBilder ADD COLUMN DataHash TEXT NULL;",
                "ALTER TABLE Dokumente ADD COLUMN Speicherpfad TEXT NULL;",
                "ALTER TABLE ZimmetBilder ADD COLUMN Speicherpfad TEXT NULL;",
                // --- Allgemeine Anhänge (Tablet, Kullanici, Lehrkraft) ---
                @"CREATE TABLE IF NOT EXISTS EntitaetDateien (
            Id INTEGER NOT NULL CONSTRAINT PK_EntitaetDateien PRIMARY KEY AUTOINCREMENT,
            TabletId INTEGER NULL,
            KullaniciId INTEGER NULL,
            LehrkraftId INTEGER NULL,
            Dateiname TEXT NOT NULL DEFAULT '',
            ContentType TEXT NOT NULL DEFAULT 'application/octet-stream',
            Speicherpfad TEXT NOT NULL DEFAULT '',
            DataHash TEXT NULL,
            ErstelltAm TEXT NOT NULL DEFAULT (datetime('now')),
            FOREIGN KEY (TabletId) REFERENCES Tabletler (Id) ON DELETE CASCADE,
            FOREIGN KEY (KullaniciId) REFERENCES Kullanicilar (Id) ON DELETE CASCADE,
            FOREIGN KEY (LehrkraftId) REFERENCES Lehrkraefte (Id) ON DELETE CASCADE
        );",
                "CREATE INDEX IF NOT EXISTS IX_EntitaetDateien_TabletId ON EntitaetDateien (TabletId);",
                "CREATE INDEX IF NOT EXISTS IX_EntitaetDateien_KullaniciId ON EntitaetDateien (KullaniciId);",
                "CREATE INDEX IF NOT EXISTS IX_EntitaetDateien_LehrkraftId ON EntitaetDateien (LehrkraftId);",
                // --- Personen-Typ ---
                "ALTER TABLE Kullanicilar ADD COLUMN Typ TEXT NOT NULL DEFAULT 'Schüler';",
                // Vorname/Nachname für Lehrkräfte
                "ALTER TABLE Lehrkraefte ADD COLUMN Vorname TEXT NULL;",
                "ALTER TABLE Lehrkraefte ADD COLUMN Nachname TEXT NULL;",
                // --- Tablet: Nutzungstyp ---
                "ALTER TABLE Tabletler ADD COLUMN Nutzungstyp TEXT NULL;",
                "UPDATE Tabletler SET Durum = 'Abgeschrieben' WHERE Durum = 'Gelöscht';",
                "UPDATE Zimmetler SET TabletDurumBeiRueckgabe = 'Abgeschrieben' WHERE TabletDurumBeiRueckgabe = 'Gelöscht';",
                "UPDATE TabletStatusLog SET VonDurum = 'Abgeschrieben' WHERE VonDurum = 'Gelöscht';",
                "UPDATE TabletStatusLog SET NachDurum = 'Abgeschrieben' WHERE NachDurum = 'Gelöscht';",
                // Getrennte Recovery- und Verwaltungscodes.
                "ALTER TABLE AdminBenutzer ADD COLUMN RecoveryCodeHash TEXT NULL;",
                "ALTER TABLE AdminBenutzer ADD COLUMN VerwaltungscodeHash TEXT NULL;",
                // Automatische Datensicherung (Dashboard-Sicherung).
                "ALTER TABLE Schuleinstellungen ADD COLUMN BackupEnabled INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Schuleinstellungen ADD COLUMN BackupPath TEXT NULL;",
                // --- Klassen-Lehrkraft: Die Klassenleitung wird als Foreign Key auf Lehrkraefte gespeichert.
                // Der bisherige Text in `Klassenleitung` bleibt für die Anzeige erhalten.
                "ALTER TABLE Kullanicilar ADD COLUMN LehrkraftId INTEGER NULL REFERENCES Lehrkraefte (Id) ON DELETE SET NULL;",
                "CREATE INDEX IF NOT EXISTS IX_Kullanicilar_LehrkraftId ON Kullanicilar (LehrkraftId);",
                "ALTER TABLE Schulklassen ADD COLUMN LehrkraftId INTEGER NULL REFERENCES Lehrkraefte (Id) ON DELETE SET NULL;",
                "CREATE INDEX IF NOT EXISTS IX_Schulklassen_LehrkraftId ON Schulklassen (LehrkraftId);",
                // Vertragsnummer (Spalte auf Vertraege) + fortlaufender Zähler pro Jahr.
                "ALTER TABLE Vertraege ADD COLUMN Vertragsnummer TEXT NULL;",
                "ALTER TABLE Schuleinstellungen ADD COLUMN VertragJahr INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Schuleinstellungen ADD COLUMN VertragZaehler INTEGER NOT NULL DEFAULT 0;"
            };
            // Statements run one by one and every exception is ignored. On an up-to-date database
            // most ALTERs fail with a duplicate-column error while the CREATE IF NOT EXISTS and
            // UPDATE statements still run. Order inside the list matters: for example, the
            // ProblemStatus UPDATE must follow the ALTER that adds the column, and it moves a row
            // with Durum 'Defekt' to ProblemStatus 'Defekt', Durum 'Im Lager'. New statements go
            // at the end, since a failure in one does not stop the ones after it.
            foreach (var sql in alterBefehle)
            {
                try { db.Database.ExecuteSqlRaw(sql); }
                catch (Exception) { /* Spalte existiert bereits → ignorieren */ }
            }

            // This column is added on its own; any exception is ignored, as in the loop above.
            try { db.Database.ExecuteSqlRaw("ALTER TABLE Kullanicilar ADD COLUMN AbgangsDatumVonKlasse INTEGER NOT NULL DEFAULT 0;"); }
            catch { }

            // Bestehende, bisher rein namensbasierte Klassenleitungen zunächst nur über eine eindeutige
            // Lehrkraftnamen-Übereinstimmung übernehmen. Mehrdeutige Namen werden bewusst nicht geraten.
            try
            {
                // A person of Typ 'Lehrkraft' gets a LehrkraftId only when exactly one Lehrkraefte
                // row has the same Name as its AdSoyad. If two teachers share that name, COUNT is
                // 2 and the row stays NULL. The LehrkraftId IS NULL condition keeps links set
                // earlier, so a repeat run changes nothing.
                db.Database.ExecuteSqlRaw(
                    @"UPDATE Kullanicilar
SET LehrkraftId = (SELECT l.Id FROM Lehrkraefte l WHERE l.Name = Kullanicilar.AdSoyad)
WHERE Typ = 'Lehrkraft'
  AND LehrkraftId IS NULL
  AND (SELECT COUNT(*) FROM Lehrkraefte l WHERE l.Name = Kullanicilar.AdSoyad) = 1;");
                // Same rule for classes, matching the free-text Klassenleitung against
                // Lehrkraefte.Name. The text column itself is not changed.
                db.Database.ExecuteSqlRaw(
                    @"UPDATE Schulklassen
SET LehrkraftId = (SELECT l.Id FROM Lehrkraefte l WHERE l.Name = Schulklassen.Klassenleitung)
WHERE Klassenleitung IS NOT NULL
  AND LehrkraftId IS NULL
  AND (SELECT COUNT(*) FROM Lehrkraefte l WHERE l.Name = Schulklassen.Klassenleitung) = 1;");
            }
            catch { }

            try
            {
                // Accounts that so far have only a recovery hash get it copied into
                // VerwaltungscodeHash. Only rows with an empty target are touched, so later starts
                // leave separately set codes alone.
                db.Database.ExecuteSqlRaw(
                    @"UPDATE AdminBenutzer
SET VerwaltungscodeHash = RecoveryCodeHash
WHERE VerwaltungscodeHash IS NULL
  AND RecoveryCodeHash IS NOT NULL;");
            }
            catch { }

            // --- AbgangsDatum: Herkunft bzw. Ausstehend-Status ---
            var abgangsDatumBefehle = new[]
            {
                "ALTER TABLE Kullanicilar ADD COLUMN AbgangsDatumVonRueckgabe INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Kullanicilar ADD COLUMN AbgangAusstehend INTEGER NOT NULL DEFAULT 0;",
                "ALTER TABLE Kullanicilar ADD COLUMN EigenesAbgangsDatum TEXT NULL;"
            };
            foreach (var sql in abgangsDatumBefehle)
            {
                // Unlike the loop above, only SQLite's duplicate-column error is ignored here. Any
                // other SqliteException, or any other exception type, leaves the scope and stops
                // startup.
                try { db.Database.ExecuteSqlRaw(sql); }
                catch (SqliteException ex) when (ex.SqliteErrorCode == raw.SQLITE_ERROR && ex.Message.Contains("duplicate column", StringComparison.OrdinalIgnoreCase)) { }
            }
            // Veraltete Spalte Vertraege.HtmlInhalt entfernen.
            MigriereLegacyVertragHtmlInhalt(db);

            // --- Schutz gegen doppelte offene Ausgaben und doppelte Vertragsnummern ---
            // Die Unique-Indizes schützen zusätzlich gegen Fehler durch
            // direkte SQL-Schreibzugriffe.
            foreach (var indexSql in new[] {
                @"CREATE UNIQUE INDEX IF NOT EXISTS IX_Zimmetler_ActiveTablet ON Zimmetler (TabletId) WHERE Aktif = 1;",
                @"CREATE UNIQUE INDEX IF NOT EXISTS IX_Vertraege_Vertragsnummer ON Vertraege (Vertragsnummer);"
            })
            {
                // The partial index allows any number of finished loans per tablet but only one
                // row with Aktif = 1. The Vertragsnummer index permits many NULL numbers, since
                // NULLs are distinct. If existing rows already violate either rule, SQLite reports
                // SQLITE_CONSTRAINT, the index is not created, and only a warning goes to standard
                // error.
                try { db.Database.ExecuteSqlRaw(indexSql); }
                catch (SqliteException ex) when (ex.SqliteErrorCode == raw.SQLITE_CONSTRAINT)
                {
                    // Enthält die Datenbank bereits widersprüchliche Altdaten,
                    // wird sie nicht verändert.
                    Console.Error.WriteLine("Bestehende doppelte Ausgaben/Vertragsnummern müssen geprüft werden; neue Ausgaben werden transaktional geschützt.");
                }
            }

            // This runs after the Speicherpfad columns exist, because it reads and writes them
            // through the EF model.
            MigriereUploadsInDateipfade(db, dateiSpeicher);

            // --- Personen-Namen: Vorname/Nachname für Lehrkräfte (Name bleibt als Volltext) ---
            var lehrkraefteOhneSplit = db.Lehrkraefte.Where(l => l.Vorname == null && l.Name != null).ToList();
            // The split uses the last word as surname and everything before it as first name.
            // "Anna Maria Schulz" gives Vorname "Anna Maria" and Nachname "Schulz". A single word
            // such as "Schulz" fills both fields with it. Rows that already have Vorname are not
            // selected, so a repeat run skips them.
            foreach (var l in lehrkraefteOhneSplit)
            {
                // Names with several spaces in a row are handled because empty entries are
                // removed. If the name is only whitespace, teile is empty and the untrimmed Name
                // is used as-is.
                var teile = l.Name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                l.Nachname = teile.Length > 0 ? teile[^1] : l.Name;
                l.Vorname  = teile.Length > 1 ? string.Join(" ", teile[..^1]) : l.Nachname;
            }
            // All split names are saved in one SaveChanges call, and only when at least one row
            // changed.
            if (lehrkraefteOhneSplit.Count > 0)
                db.SaveChanges();

            // Automatische Datensicherung beim Start: Ordner als Standard eintragen falls nicht vorhanden
            var settings = db.Schuleinstellungen.Find(1);
            // Whenever BackupPath is blank, it is set to <data root>\Sicherungen and backups are
            // switched on. Once a path is stored, both values are left as the user set them.
            // Settings row 1 exists because of the INSERT OR IGNORE above.
            if (settings is not null && string.IsNullOrWhiteSpace(settings.BackupPath))
            {
                settings.BackupPath = Path.Combine(dataRoot, "Sicherungen");
                settings.BackupEnabled = true;
                db.SaveChanges();
            }
            // This first resolve creates the BackupService singleton. Its folder and retention
            // come from the settings row, and retention is one year when AufbewahrungBackupJahre
            // is NULL or the row is missing.
            var backupSvc = app.Services.GetRequiredService<BackupService>();
            backupSvc.SetCustomFolder(settings?.BackupPath);
            backupSvc.AufbewahrungJahre = settings?.AufbewahrungBackupJahre ?? 1;
            // The backup service is started before the folder is created. If the folder is
            // unreachable, for example on a missing drive, only a warning is appended to the
            // startup log and the service keeps running.
            if (settings?.BackupEnabled == true && !string.IsNullOrWhiteSpace(settings?.BackupPath))
            {
                backupSvc.Start();
                try { Directory.CreateDirectory(backupSvc.GetBackupFolder()); }
                catch (Exception ex)
                {
                    try
                    {
                        File.AppendAllText(startupLogPath,
                            $"{DateTime.Now:O}{Environment.NewLine}Warnung: Sicherungsordner '{backupSvc.GetBackupFolder()}' beim Start nicht erreichbar - Sicherung wird automatisch weiter versucht.{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}");
                    }
                    catch { }
                }
            }
        }

        // --- Middleware-Pipeline ---
        app.UseCors();
        // Sessions must be in the pipeline before the license and login middleware below, because
        // that middleware reads context.Session.
        app.UseSession();

        // API ist ein personenbezogenes Arbeitsinterface: dauerhaft nicht cachen.
        app.Use(async (context, next) =>
        {
            // The header is set before next() runs, so every /api/ response gets no-store,
            // including the 401, 402, 403 and 423 replies from later middleware. The path test
            // ignores case.
            if ((context.Request.Path.Value ?? "").StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
                context.Response.Headers.CacheControl = "no-store";
            await next();
        });

        // Schreibende API-Aufrufe aus dem Browser nur von lokalen Ursprüngen annehmen
        // (App-Fenster, Entwicklungsserver). Aufrufe ohne Origin-Header (z.B. von einer
        // weiteren Programminstanz) bleiben möglich.
        app.Use(async (context, next) =>
        {
            // A request counts as writing when it is under /api/ and its method is not GET, HEAD
            // or OPTIONS; this is the same rule as in the license middleware below.
            string path = context.Request.Path.Value ?? "";
            bool istApi = path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase);
            bool schreibend = istApi && !HttpMethods.IsGet(context.Request.Method)
                && !HttpMethods.IsHead(context.Request.Method) && !HttpMethods.IsOptions(context.Request.Method);
            if (schreibend)
            {
                string? origin = context.Request.Headers.Origin;
                if (!string.IsNullOrEmpty(origin) && !IstLokalerUrsprung(origin))
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    await context.Response.WriteAsync("Ursprung nicht zulässig");
                    return;
                }
            }
            await next();
        });

        // Lizenzsperre und Admin-Authentifizierung: Ohne Lizenz ist die API gesperrt,
        // abgelaufene Schlüssel schalten sie auf den Lesezustand, ohne Daten zu verändern.
        // Alle /api/* außer Login/Lizenz/Backup-Upload/Shutdown/Heartbeat erfordern eine Anmeldung.
        app.Use(async (context, next) =>
        {
            // Each flag compares the path without regard to case. istLizenzweg is a prefix match,
            // so it also covers every path that begins with /api/lizenz.
            string path = context.Request.Path.Value ?? "";
            bool istApi = path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase);
            bool istAuth = path.StartsWith("/api/auth/", StringComparison.OrdinalIgnoreCase);
            bool istLizenzweg = path.StartsWith("/api/lizenz", StringComparison.OrdinalIgnoreCase);
            bool istBackupUpload = path.Equals("/api/backup/restore-upload", StringComparison.OrdinalIgnoreCase);
            bool istShutdown = path.Equals("/api/admin/shutdown", StringComparison.OrdinalIgnoreCase);
            bool istHeartbeat = path.Equals("/api/heartbeat", StringComparison.OrdinalIgnoreCase);

            // The license check runs first. While unlicensed, every /api/ path except the license
            // routes, heartbeat and shutdown gets 402, including the login routes under
            // /api/auth/.
            if (istApi && !istLizenzweg && !istHeartbeat && !istShutdown
                && !context.RequestServices.GetRequiredService<LicenseService>().IstLizenziert())
            {
                context.Response.StatusCode = 402;
                await context.Response.WriteAsync("Lizenz erforderlich");
                return;
            }
            bool schreibend = istApi && !HttpMethods.IsGet(context.Request.Method)
                && !HttpMethods.IsHead(context.Request.Method) && !HttpMethods.IsOptions(context.Request.Method);
            // With an expired license, writing calls get 423 and reads still pass. Exempt are
            // login, license, heartbeat and every path under /api/admin/, which also covers both
            // shutdown endpoints.
            if (schreibend && !istAuth && !istLizenzweg && !istHeartbeat
                && !path.StartsWith("/api/admin/", StringComparison.OrdinalIgnoreCase)
                && context.RequestServices.GetRequiredService<LicenseService>().IstNurLesen())
            {
                context.Response.StatusCode = 423;
                await context.Response.WriteAsync(
                    "Die Lizenz ist abgelaufen. Die Anwendung ist nur noch lesbar. Bitte unter „Lizenz erneuern“ einen neuen Lizenzschlüssel eingeben.");
                return;
            }
            // All other API calls need the int AdminBenutzerId in the session. For example, GET
            // /api/heartbeat passes without login, and POST /api/backup/restore-upload with a
            // valid license passes without login, while any other data route without a session
            // gets 401.
            if (istApi && !istAuth && !istLizenzweg && !istBackupUpload && !istShutdown && !istHeartbeat)
            {
                var adminId = context.Session.GetInt32("AdminBenutzerId");
                if (!adminId.HasValue)
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    await context.Response.WriteAsync("Nicht autorisiert");
                    return;
                }
            }
            await next();
        });

        // Browser-Cache: index.html niemals cachen (sonst nach Update alte JS aus Cache)
        app.UseStaticFiles(new StaticFileOptions
        {
            OnPrepareResponse = ctx =>
            {
                // The check compares only the file name, so it applies to any file named
                // index.html served from the web root. All other static files keep the default
                // caching.
                if (ctx.File.Name == "index.html")
                {
                    ctx.Context.Response.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
                    ctx.Context.Response.Headers["Pragma"] = "no-cache";
                    ctx.Context.Response.Headers["Expires"] = "0";
                }
            }
        });

        app.MapControllers();

        // Server-Herunterfahren: nach Bestätigung im App-Fenster beenden
        app.MapPost("/api/admin/beenden-anfrage", (IHostApplicationLifetime lifetime, BackupService backupSvc) =>
        {
            // When BestaetigungSchliessen returns false, the host keeps running and the reply
            // carries geschlossen = true. Otherwise a backup is attempted and the stop is
            // scheduled, and the reply carries geschlossen = false.
            if (!AppWindowHost.BestaetigungSchliessen())
                return Results.Ok(new { geschlossen = true });
            // Backup errors are swallowed here so that they do not keep the application from
            // stopping.
            try { if (backupSvc.IsRunning) backupSvc.TakeBackupNow(); } catch { }
            // The 500 ms delay lets the JSON reply reach the caller before StopApplication starts
            // tearing down the server.
            _ = Task.Delay(500).ContinueWith(_ => lifetime.StopApplication());
            return Results.Ok(new { geschlossen = false });
        });

        // This path is exempt from the license, read-only and login checks. It is still subject to
        // the origin check, which BeendeVorherigeInstanz passes by sending no Origin header. The
        // backup call here has no try, so an exception from it fails the request before the stop
        // is scheduled.
        app.MapPost("/api/admin/shutdown", async (IHostApplicationLifetime lifetime, BackupService backupSvc, HttpContext ctx) =>
        {
            if (backupSvc.IsRunning) backupSvc.TakeBackupNow();
            ctx.Response.ContentType = "text/html; charset=utf-8";
            await ctx.Response.WriteAsync(@"<!DOCTYPE html><html lang=""de""><head><meta charset=""UTF-8"">
<meta http-equiv=""refresh"" content=""3;url=about:blank"">
<title>Beendet</title>
<style>body{font-family:Arial,sans-serif;display:flex;align-items:center;justify-content:center;height:100vh;margin:0;background:#f0eaff}
.box{text-align:center;padding:40px;background:#fff;border-radius:16px;box-shadow:0 8px 32px rgba(90,30,140,.15)}
h2{color:#5b2d8e;margin-bottom:8px}p{color:#666}</style></head>
<body><div class=""box""><h2>&#10003; LeihManager wurde beendet</h2>
<p><strong>Ihre Daten wurden gespeichert.</strong></p>
<p>Dieses Fenster schließt sich automatisch.</p></div></body></html>");
            // Flushing pushes the goodbye page to the browser before the delayed stop begins.
            await ctx.Response.Body.FlushAsync();
            // After half a second the window is closed first and then the host is stopped, so the
            // page has time to arrive.
            _ = Task.Delay(500).ContinueWith(_ =>
            {
                // Vollständig herunterfahren: Fenster schließen, Host stoppen.
                AppWindowHost.SchliessenVomServer();
                lifetime.StopApplication();
            });
        });

        // --- Heartbeat-Watchdog: Beendet die App, wenn das App-Fenster geschlossen ist ---
        //
        // Der Timer läuft alle 2 Minuten ab; jeder Heartbeat setzt ihn zurück.
        // Ist das App-Fenster noch offen, wird er neu gestartet, sonst stoppt der Server.
        System.Threading.Timer? heartbeatTimer = null;
        // The watchdog and the stop-time backup exist only outside Development. There,
        // heartbeatTimer stays null and the heartbeat endpoint only answers 200.
        if (!app.Environment.IsDevelopment())
        {
            var hbLifetime = app.Services.GetRequiredService<IHostApplicationLifetime>();
            var hbBackup = app.Services.GetRequiredService<BackupService>();
            // Safety-Net: Backup zuverlässig vor App-Stop ausführen
            hbLifetime.ApplicationStopping.Register(() =>
            {
                // This runs on every stop, so it can take a second backup after one already taken
                // by a shutdown endpoint. Errors are swallowed so the stop continues.
                try { if (hbBackup.IsRunning) hbBackup.TakeBackupNow(); } catch { }
            });
            // This is a one-shot timer that first fires after two minutes and has no period. Each
            // tick re-arms it for two more minutes while the window is open, and stops the host
            // otherwise. The callback uses heartbeatTimer before that variable is assigned, but
            // the first tick comes two minutes later, when it is already set.
            heartbeatTimer = new System.Threading.Timer(_ =>
            {
                // Das App-Fenster ist die Laufzeitkontrolle der Produktionsbereitstellung.
                if (AppWindowHost.Offen)
                    heartbeatTimer?.Change(TimeSpan.FromMinutes(2), System.Threading.Timeout.InfiniteTimeSpan);
                else
                    hbLifetime.StopApplication();
            }, null, TimeSpan.FromMinutes(2), System.Threading.Timeout.InfiniteTimeSpan);
        }

        app.MapPost("/api/heartbeat", () =>
        {
            // Each heartbeat pushes the next tick two minutes into the future. Steady heartbeats
            // therefore delay the window check, and the check only runs after two minutes without
            // one.
            heartbeatTimer?.Change(TimeSpan.FromMinutes(2), System.Threading.Timeout.InfiniteTimeSpan);
            return Results.Ok();
        });

        // Any request that matched no earlier endpoint or file is answered with index.html, so
        // client-side routes still load the frontend.
        app.MapFallbackToFile("index.html");

        // --- App-Fenster starten (nicht im Entwicklungsmodus) ---
        if (app.Environment.IsDevelopment())
        {
            // In Development the server blocks here and no window is opened; CORS allows a
            // separate frontend dev server to call the API.
            app.Run();
        }
        else
        {
            // Produktionsmodus: WebApp starten (ohne Blockade), dann Fenster im Haupt-Thread
            await app.StartAsync();
            // The WebView2 cache always lives under LocalAppData\LeihManager\WebView2, independent
            // of the chosen data root.
            string webviewCacheOrdner = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LeihManager", "WebView2");
            // WebApp immer sauber herunterfahren wenn das Fenster geschlossen wird
            AppWindowHost.Run("http://localhost:5000", webviewCacheOrdner, () => app.Lifetime.StopApplication());
            // This returns once any stop path calls StopApplication: the callback given to
            // AppWindowHost.Run, the heartbeat watchdog, or either shutdown endpoint.
            await app.WaitForShutdownAsync();
        }
    }

    // ---------------------------------------------------------------
    // DB-Passphrase: 32-Byte-Zufallsschlüssel (hex) als Datei am Datenort.
    // Der Inhalt wird mit Windows-DPAPI für den aktuellen Benutzer
    // verschlüsselt abgelegt.
    // ---------------------------------------------------------------
    internal static string LadeOderErstelleDB_Key(string keyPath)
    {
        // There are three cases. A file with exactly 64 hex characters is rewritten
        // DPAPI-protected and that text is returned as the key. Any other content is treated as a
        // Base64 DPAPI blob. If the file is missing, a new random key is created.
        if (File.Exists(keyPath))
        {
            string content = File.ReadAllText(keyPath).Trim();
            if (IstUnverschluesselterSchluessel(content))
            {
                MigriereSchluesselZuDpapi(keyPath, content);
                // The original text is returned unchanged, including upper-case hex, because the
                // passphrase must match exactly what the database was keyed with.
                return content;
            }
            return LeseDpapiSchluessel(keyPath, content);
        }

        // 32 random bytes become 64 hex characters, lower-cased: the same shape
        // IstUnverschluesselterSchluessel recognizes.
        var bytes = RandomNumberGenerator.GetBytes(32);
        string newKey = Convert.ToHexString(bytes).ToLower();

        // The new key is stored before any database exists. EnsureCreated later creates the file
        // encrypted with it.
        MigriereSchluesselZuDpapi(keyPath, newKey);
        Console.WriteLine("[DB] Neuer Verschlüsselungsschlüssel erstellt: " + keyPath);
        Console.WriteLine("[DB] Der Schlüssel ist an diesen Windows-Benutzer und diesen Computer gebunden.");
        return newKey;
    }

    /// <summary>Erkennt den bisherigen DB-Erstellschlüssel im Klartext.</summary>
    internal static bool IstUnverschluesselterSchluessel(string content) =>
        content.Length == 64 && content.All(Uri.IsHexDigit);

    /// <summary>Schreibt den Schlüssel als DPAPI-geschützte Base64-Datei.</summary>
    internal static void MigriereSchluesselZuDpapi(string keyPath, string key)
    {
        // The folder is created first because this also runs for a new key in a data root that may
        // not have been created yet.
        Directory.CreateDirectory(Path.GetDirectoryName(keyPath)!);
        // The CurrentUser scope means only the same Windows account on this machine can unprotect
        // the blob. The fixed entropy bytes must also match when the key is read back.
        byte[] protected_ = ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(key),
            DpapiEntropy(),
            DataProtectionScope.CurrentUser);
        // The whole file is overwritten with the Base64 text, which replaces a plaintext key in
        // place.
        File.WriteAllText(keyPath, Convert.ToBase64String(protected_));
    }

    /// <summary>
    /// This reverses MigriereSchluesselZuDpapi and returns the UTF-8 text of the passphrase.
    /// </summary>
    internal static string LeseDpapiSchluessel(string keyPath, string content)
    {
        try
        {
            // Content that is neither 64 hex characters nor valid Base64 throws a FormatException
            // here. The catch below reports it the same way as a wrong Windows account.
            byte[] protected_ = Convert.FromBase64String(content);
            byte[] bytes = ProtectedData.Unprotect(
                protected_,
                DpapiEntropy(),
                DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex)
        {
            // Die Bindung an den Windows-Benutzer schützt vor Daten-Diebstahl durch
            // Kopieren der Datenbank: Eine übernommene .dbkey kann mit einem anderen
            // Benutzerprofil nicht geöffnet werden.
            throw new InvalidOperationException(
                "Der Datenbankschlüssel (" + keyPath + ") kann mit diesem Windows-Benutzer nicht geöffnet werden. " +
                "Die Anwendung muss mit dem Windows-Benutzerkonto gestartet werden, unter dem sie eingerichtet wurde.", ex);
        }
    }

    /// <summary>
    /// These bytes are part of every protected key file. Any change to the string makes all
    /// existing .dbkey files unreadable.
    /// </summary>
    internal static byte[] DpapiEntropy() =>
        System.Text.Encoding.UTF8.GetBytes("LeihManager.dbkey.v1");

    /// <summary>
    /// Prüft den DB-Key zuerst gegen die bestehende Datei.
    /// Falls das Passwort nicht funktioniert (z.B. alte plaintext DB mit neuem Key):
    /// → Verschlüssele die vorhandene DB aus Sicherheitsgründen neu.
    /// </summary>
    internal static void VerifiziereUndMigriereDatenbank(string dbPath, string password)
    {
        // When there is no database file, there is nothing to check; EnsureCreated creates it
        // encrypted later.
        if (!File.Exists(dbPath)) return; // Erster Start → keine Datei vorhanden

        // Teste ob DB mit aktuellem Key lesbar ist
        try
        {
            // Opening does not read the file, so the SELECT forces the header to be decrypted. A
            // wrong key, or a plaintext file, shows up here as a SqliteException.
            var csb = new SqliteConnectionStringBuilder { DataSource = dbPath, Password = password };
            using var conn = new SqliteConnection(csb.ToString());
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT 1;";
            cmd.ExecuteScalar();
            return; // DB ist korrekt verschlüsselt mit diesem Key
        }
        catch (SqliteException)
        {
            // Nicht lesbar — prüfe ob unverschlüsselt (alte Version hatte keinen Key → kein cipher)
        }

        // Versuche plaintext → re-encryption
        string tempPath = dbPath + ".enc_tmp";
        try
        {
            // Plaintext-DB öffnen
            using var plaintext = new SqliteConnection($"Data Source={dbPath}");
            // This opens the file without a key. If the file is encrypted with some other key, the
            // sqlite_master query throws, and the catch at the end leaves every file unchanged.
            plaintext.Open();
            using (var chk = plaintext.CreateCommand())
            {
                chk.CommandText = "SELECT count(*) FROM sqlite_master;";
                chk.ExecuteScalar(); // Löst Fehler aus wenn nicht plaintext
            }

            // Verschlüsselte Kopie anlegen
            string safePw  = password.Replace("'", "''");
            // Key and path are written directly into the SQL text, so single quotes are doubled,
            // and backslashes become forward slashes in the path.
            string safeTmp = tempPath.Replace("\\", "/").Replace("'", "''");
            using (var att = plaintext.CreateCommand())
            {
                // ATTACH with KEY creates a new encrypted database at the temp path, keyed with
                // the current passphrase.
                att.CommandText = $"ATTACH DATABASE '{safeTmp}' AS enc KEY '{safePw}';";
                att.ExecuteNonQuery();
            }
            using (var exp = plaintext.CreateCommand())
            {
                // sqlcipher_export copies the schema and all data from the plaintext main database
                // into the attached encrypted one.
                exp.CommandText = "SELECT sqlcipher_export('enc');";
                exp.ExecuteNonQuery();
            }
            using (var det = plaintext.CreateCommand())
            {
                det.CommandText = "DETACH DATABASE enc;";
                det.ExecuteNonQuery();
            }
            // Closing and clearing all pools releases the file handles; on Windows a pooled
            // connection would keep the file locked, and File.Move would fail.
            plaintext.Close();
            SqliteConnection.ClearAllPools();

            // Original → Backup, verschlüsselte DB → original
            string backupPath = dbPath + ".plaintext_bak";
            // The plaintext original is moved aside first, replacing any earlier .plaintext_bak,
            // and only then is the encrypted copy moved into its place. An IOException from either
            // move is not caught here.
            File.Move(dbPath, backupPath, overwrite: true);
            File.Move(tempPath, dbPath, overwrite: true);
            Console.WriteLine("[DB] Bestehende Datenbank erfolgreich verschlüsselt.");
            Console.WriteLine("[DB] Plaintext-Backup: " + backupPath + " (kann nach Verifikation gelöscht werden)");
        }
        catch (SqliteException ex)
        {
            // Only SqliteException is caught. The temp file is removed and the method returns
            // normally, so the caller treats the candidate as prepared.
            Console.WriteLine("[DB] Migration fehlgeschlagen: " + ex.Message);
            if (File.Exists(tempPath)) { try { File.Delete(tempPath); } catch {} }
        }
    }

    /// <summary>
    /// Baut die Tabelle Vertraege ohne die veraltete Spalte HtmlInhalt neu auf,
    /// sofern diese noch vorhanden ist.
    /// </summary>
    internal static void MigriereLegacyVertragHtmlInhalt(AppDbContext db)
    {
        var conn = (Microsoft.Data.Sqlite.SqliteConnection)db.Database.GetDbConnection();
        bool wasClosed = conn.State != System.Data.ConnectionState.Open;
        if (wasClosed) conn.Open();
        try
        {
            using var checkCmd = conn.CreateCommand();
            checkCmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info('Vertraege') WHERE name = 'HtmlInhalt';";
            bool hasCol = Convert.ToInt32(checkCmd.ExecuteScalar() ?? 0) > 0;

            if (!hasCol) return;

            using (var fkOff = conn.CreateCommand())
            {
                fkOff.CommandText = "PRAGMA foreign_keys=OFF;";
                fkOff.ExecuteNonQuery();
            }
            using (var tx = conn.BeginTransaction())
            {
                // The rebuild creates the new table, copies all rows with their Ids, drops the old
                // table, renames the new one and re-creates the ZimmetId index that DROP removed.
                // If any step throws, the transaction is disposed without Commit and SQLite rolls
                // all of it back.
                FuehreSqlAus(conn, tx, @"CREATE TABLE IF NOT EXISTS Vertraege_new (
    Id INTEGER NOT NULL CONSTRAINT PK_Vertraege PRIMARY KEY AUTOINCREMENT,
    ZimmetId INTEGER NOT NULL,
    ErstelltAm TEXT NOT NULL,
    AktualisiertAm TEXT NOT NULL,
    Dateiname TEXT NOT NULL,
    DocxInhalt BLOB NULL,
    DocxDateiname TEXT NULL,
    NutzungsbedingungenVersion TEXT NULL,
    Vertragsnummer TEXT NULL,
    CONSTRAINT FK_Vertraege_Zimmetler_ZimmetId FOREIGN KEY (ZimmetId) REFERENCES Zimmetler (Id) ON DELETE CASCADE
);");
                FuehreSqlAus(conn, tx, @"INSERT INTO Vertraege_new (Id, ZimmetId, ErstelltAm, AktualisiertAm, Dateiname, DocxInhalt, DocxDateiname, NutzungsbedingungenVersion, Vertragsnummer)
SELECT Id, ZimmetId, ErstelltAm, AktualisiertAm, Dateiname, DocxInhalt, DocxDateiname, NutzungsbedingungenVersion, Vertragsnummer
FROM Vertraege;");
                FuehreSqlAus(conn, tx, "DROP TABLE Vertraege;");
                FuehreSqlAus(conn, tx, "ALTER TABLE Vertraege_new RENAME TO Vertraege;");
                FuehreSqlAus(conn, tx, "CREATE UNIQUE INDEX IF NOT EXISTS IX_Vertraege_ZimmetId ON Vertraege (ZimmetId);");
                tx.Commit();
            }
            using (var fkOn = conn.CreateCommand())
            {
                fkOn.CommandText = "PRAGMA foreign_keys=ON;";
                fkOn.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            // The error is logged and rethrown. It leaves the startup scope and ends Main through
            // the crash handler.
            Console.WriteLine("[DB] Legacy-Vertraege.HtmlInhalt Migration fehlgeschlagen: " + ex.Message);
            throw;
        }
        finally
        {
            if (wasClosed) conn.Close();
        }
    }

    internal static void MigriereUploadsInDateipfade(AppDbContext db, FileStorageService fileStorage)
    {
        // The storage folders are ensured before any content is moved into them.
        fileStorage.EnsureFolders();
        bool geaendert = false;

        // Dokumente: Inhalte aus der Datenbank in den Dateispeicher verschieben.
        var dokumente = db.Dokumente.ToList();
        foreach (var dokument in dokumente)
        {
            // If a stored path exists and the file is present, an inline BLOB is redundant and is
            // cleared. Otherwise an inline BLOB is written to storage and its new path recorded.
            // Documents with neither are left unchanged.
            if (!string.IsNullOrWhiteSpace(dokument.Speicherpfad) && fileStorage.Exists(dokument.Speicherpfad))
            {
                if (dokument.Datei is { Length: > 0 })
                {
                    dokument.Datei = null;
                    geaendert = true;
                }
            }
            else if (dokument.Datei is { Length: > 0 })
            {
                using var input = new MemoryStream(dokument.Datei);
                // A document without a file name gets "<Typ>.bin" as the name passed to storage.
                string dateiname = string.IsNullOrWhiteSpace(dokument.Dateiname) ? dokument.Typ + ".bin" : dokument.Dateiname!;
                // The async save is awaited by blocking, because this migration runs inside the
                // synchronous part of startup.
                dokument.Speicherpfad = fileStorage.SaveDokumentAsync(dokument.Typ, dateiname, input).GetAwaiter().GetResult();
                dokument.Datei = null;
                geaendert = true;
            }
        }

        var bilder = db.ZimmetBilder.ToList();
        foreach (var bild in bilder)
        {
            if (!string.IsNullOrWhiteSpace(bild.Speicherpfad) && fileStorage.Exists(bild.Speicherpfad))
            {
                // ZimmetBilder.Daten is declared NOT NULL, so the content is cleared to an empty
                // array instead of null.
                if (bild.Daten.Length > 0) { bild.Daten = Array.Empty<byte>(); geaendert = true; }
            }
            else if (bild.Daten.Length > 0)
            {
                bild.Speicherpfad = fileStorage.SaveZimmetBildAsync(bild.ZimmetId, bild.ContentType, bild.Daten).GetAwaiter().GetResult();
                bild.Daten = Array.Empty<byte>();
                geaendert = true;
            }
        }

        // SaveChanges and VACUUM run only when at least one row changed. VACUUM shrinks the file
        // after the BLOBs are removed, and a failure there is ignored.
        if (!geaendert) return;
        db.SaveChanges();
        // VACUUM gibt die entfernten Inhalte in der Datenbankdatei frei.
        try { db.Database.ExecuteSqlRaw("VACUUM;"); } catch { }
    }

    /// <summary>Führt ein rohes SQL-Statement innerhalb der angegebenen Transaktion aus.</summary>
    internal static void FuehreSqlAus(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction tx, string sql)
    {
        // Microsoft.Data.Sqlite rejects a command on a connection with an active transaction
        // unless the command's Transaction is set, so every rebuild step goes through this helper.
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>Sucht den Programmordner auch bei konventionellen .csproj-Layouts.</summary>
    internal static string ErmittleProgrammordner()
    {
        // The base directory wins if it holds wwwroot, as in a published folder. Otherwise the
        // candidates are working dir\backend, three and four levels above the base directory (for
        // example bin\Debug\<framework>\ leads back to the project folder), and the working dir
        // itself.
        string baseDir = AppContext.BaseDirectory;
        string workingDir = Directory.GetCurrentDirectory();
        if (Directory.Exists(Path.Combine(baseDir, "wwwroot")))
            return baseDir;
        var candidates = new[]
        {
            Path.Combine(workingDir, "backend"),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..")),
            Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..")),
            workingDir
        };
        foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // In the first pass, folders whose path contains a \bin\ segment are passed over, so a
            // project folder is preferred to a copy of wwwroot under the build output.
            if (!candidate.Contains(Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar)
                && Directory.Exists(Path.Combine(candidate, "wwwroot")))
                return candidate;
        }
        // The second pass accepts any candidate that has wwwroot. If none does, the working
        // directory is returned even without one.
        foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            if (Directory.Exists(Path.Combine(candidate, "wwwroot")))
                return candidate;
        return workingDir;
    }

    /// <summary>Ermittelt den Datenordner: aus der Markerdatei, dem Standardordner oder per Auswahl.</summary>
    internal static string ErmittleDatenwurzel(string appRoot)
    {
        // The marker holds one line, "LeihManagerDataRoot=<path>". The path is used only if it is
        // absolute, lies outside the program folder and passes the write probe, which also creates
        // the folders. Otherwise the default below is tried.
        string marker = Path.Combine(appRoot, "LeihManager-Datenordner.txt");
        if (File.Exists(marker))
        {
            var text = File.ReadAllText(marker).Trim();
            if (text.StartsWith("LeihManagerDataRoot=", StringComparison.OrdinalIgnoreCase))
            {
                var candidate = text["LeihManagerDataRoot=".Length..].Trim();
                if (Path.IsPathFullyQualified(candidate) &&
                    !IstInnerhalbDesProgrammordners(candidate, appRoot) &&
                    GemeinsamerSchreibzugriffMoeglich(candidate))
                    return candidate;
            }
        }

        // Standardvorgabe: %LocalAppData%\LeihManager.
        string localRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LeihManager");
        // The default list has one entry, LocalAppData\LeihManager. If it passes, the marker is
        // written so the next start takes the first branch.
        var candidates = new[] { localRoot };

        foreach (var candidate in candidates)
        {
            if (IstInnerhalbDesProgrammordners(candidate, appRoot) || !GemeinsamerSchreibzugriffMoeglich(candidate))
                continue;
            try { File.WriteAllText(marker, "LeihManagerDataRoot=" + candidate + Environment.NewLine); } catch { }
            return candidate;
        }

        // Sonst wählt der Benutzer einen Ordner aus.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Bitte waehlen oder erstellen Sie einen beschreibbaren Ordner fuer LeihManager-Daten.",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };
        // Cancelling, or an empty selection, throws. Since the caller runs outside the candidate
        // loop, the crash handler reports phase "Datenordner bestimmen".
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath))
            throw new InvalidOperationException("Es wurde kein Datenordner ausgewaehlt.");
        string selected = dialog.SelectedPath;
        if (IstInnerhalbDesProgrammordners(selected, appRoot))
            throw new InvalidOperationException("Der Datenordner darf nicht innerhalb des Programmordners liegen.");
        if (!GemeinsamerSchreibzugriffMoeglich(selected))
            throw new UnauthorizedAccessException("Der ausgewaehlte Datenordner ist nicht beschreibbar.");
        try { File.WriteAllText(marker, "LeihManagerDataRoot=" + selected + Environment.NewLine); } catch { }
        return selected;
    }

    /// <summary>
    /// Uri.IsLoopback is true for localhost, 127.x addresses and ::1. An origin that is not an
    /// absolute URI, such as the literal "null", fails TryCreate and is refused.
    /// </summary>
    private static bool IstLokalerUrsprung(string origin) =>
        Uri.TryCreate(origin, UriKind.Absolute, out var uri) && uri.IsLoopback;

    internal static bool IstInnerhalbDesProgrammordners(string path, string parentPath)
    {
        // Trailing separators are trimmed so that C:\App\ and C:\App compare equal. A separator is
        // appended before the prefix test, so C:\App\Daten counts as inside C:\App while
        // C:\AppDaten does not.
        string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string fullParent = Path.GetFullPath(parentPath).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return fullPath.Equals(fullParent, StringComparison.OrdinalIgnoreCase) ||
            fullPath.StartsWith(fullParent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The folder counts as writable if it and its .dpkeys and Uploads subfolders can be created;
    /// no file is written. These folders stay behind even when this is used only as a check.
    /// </summary>
    internal static bool GemeinsamerSchreibzugriffMoeglich(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);

            string probe = Path.Combine(directory, ".dpkeys");
            string uploads = Path.Combine(directory, "Uploads");
            Directory.CreateDirectory(probe);
            Directory.CreateDirectory(uploads);
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal static void KopiereBestehendeDaten(string sourceRoot, string destinationRoot)
    {
        // Nothing is copied when source and target are the same folder. Files already present in
        // the target are never overwritten.
        if (string.Equals(sourceRoot, destinationRoot, StringComparison.OrdinalIgnoreCase)) return;
        Directory.CreateDirectory(destinationRoot);
        // The -wal and -shm companions are copied together with the database, so changes not yet
        // checkpointed move along with it.
        foreach (var file in new[] { "LeiheVerwaltung.db", "LeiheVerwaltung.db-wal", "LeiheVerwaltung.db-shm", ".dbkey", ".installationid" })
        {
            string source = Path.Combine(sourceRoot, file), destination = Path.Combine(destinationRoot, file);
            if (File.Exists(source) && !File.Exists(destination)) File.Copy(source, destination);
        }
        string sourceUploads = Path.Combine(sourceRoot, "Uploads"), destinationUploads = Path.Combine(destinationRoot, "Uploads");
        // The Uploads tree is copied only if the target has no Uploads folder at all; an existing
        // folder is never merged into.
        if (!Directory.Exists(sourceUploads) || Directory.Exists(destinationUploads)) return;
        // Directories are created first so that empty subfolders also appear in the target, then
        // every file is copied to the same relative path.
        foreach (var directory in Directory.GetDirectories(sourceUploads, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(destinationUploads, Path.GetRelativePath(sourceUploads, directory)));
        foreach (var file in Directory.GetFiles(sourceUploads, "*", SearchOption.AllDirectories))
        {
            string destination = Path.Combine(destinationUploads, Path.GetRelativePath(sourceUploads, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination);
        }
    }


    internal static void BringBestehendesFensterNachVorn()
    {
        // The process name LeiheVerwaltung is fixed here. The first other process with a non-zero
        // main window handle is chosen, and that handle is passed to WindowFocus.Bring.
        int eigeneId = Process.GetCurrentProcess().Id;
        // Alle gleichnamigen Prozesse durchgehen und den mit einem sichtbaren Fenster wählen
        var andere = Process.GetProcessesByName("LeiheVerwaltung").Where(p => p.Id != eigeneId).ToList();
        var zielProzess = andere.FirstOrDefault(p => p.MainWindowHandle != IntPtr.Zero);
        if (zielProzess is null)
        {
            TrageStartlogEin("Laufende Instanz ohne sichtbares Fenster -> nichts zu tun");
            return;
        }

        TrageStartlogEin($"Fenster gefunden (pid {zielProzess.Id}) -> nach vorn");
        WindowFocus.Bring(zielProzess.MainWindowHandle);
    }

    /// <summary>
    /// Prüft bis zu dreimal, ob auf Port 5000 bereits eine LeihManager-Instanz antwortet.
    /// </summary>
    internal static bool IstBereitsLaufendeInstanz()
    {
        // Up to three probes with a two-second timeout each, and a 700 ms pause after every failed
        // probe, including the last one. If nothing answers, this takes at most about 3 × (2 +
        // 0.7) = 8.1 seconds.
        for (int versuch = 1; versuch <= 3; versuch++)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
                // Only a 2xx status counts. An unlicensed instance answers this path with 402,
                // which is treated as not running and leaves that process to
                // BeendeVorherigeInstanz.
                var antwort = http.GetAsync("http://127.0.0.1:5000/api/auth/hat-konto").GetAwaiter().GetResult();
                if (antwort.IsSuccessStatusCode)
                    return true;
            }
            catch { }
            Thread.Sleep(700);
        }
        return false;
    }

    /// <summary>
    /// The launch log is separate from the crash log and sits in LocalAppData\LeihManager. Any
    /// write error is ignored, so logging cannot affect startup.
    /// </summary>
    internal static void TrageStartlogEin(string text)
    {
        try
        {
            string logPfad = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LeihManager", "launch.log");
            File.AppendAllText(logPfad, $"{DateTime.Now:O} {text}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// Bei mehreren laufenden LeihManager-Instanzen zwingt sie dazu, sich zu beenden.
    /// </summary>
    internal static void BeendeVorherigeInstanz()
    {
        // When the app runs through the dotnet host, the process name would be dotnet, and every
        // other .NET process would match; the method returns instead.
        var eigenerProzess = Process.GetCurrentProcess();
        string eigenerName = Path.GetFileNameWithoutExtension(eigenerProzess.MainModule?.FileName ?? "");
        if (string.IsNullOrEmpty(eigenerName) || eigenerName.Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            return; // Im Dev-Modus nicht eingreifen

        // For each same-named process, a shutdown request is sent to port 5000 and the process
        // gets up to four seconds to exit. The request goes to whatever holds the port, so it is
        // the same request for each process.
        var andere = Process.GetProcessesByName(eigenerName).Where(p => p.Id != eigenerProzess.Id).ToList();
        foreach (var alt in andere)
        {
            // Geordnet beenden über den Shutdown-Endpoint
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
                http.PostAsync("http://localhost:5000/api/admin/shutdown", null).Wait();
                alt.WaitForExit(4000);
            }
            catch { }

            // Falls noch aufgehangen: Hard-Kill
            try { if (!alt.HasExited) alt.Kill(); } catch { }
        }
        // The pause gives the operating system time to release port 5000 before this process binds
        // it.
        Thread.Sleep(600); // Port freigeben
    }
}
