/*
 * Defines the Entity Framework Core context: one table per model type, plus the relationships,
 * unique indexes and delete rules set in OnModelCreating, which EF Core runs when it builds the
 * model. The filtered unique index on Zimmet.TabletId covers only rows whose Aktif column is 1, so
 * a tablet may have any number of finished assignments but at most one active one. Settings are
 * seeded as a single Schuleinstellungen row with Id 1. Log rows outlive the deletion of their user
 * or admin, with that key set to null.
 */
using LeiheVerwaltung.Models;
using Microsoft.EntityFrameworkCore;

namespace LeiheVerwaltung.Data
{
    public class AppDbContext : DbContext
    {
        /// <summary>
        /// Provider and connection settings come entirely from the options the caller passes in;
        /// the context adds none of its own.
        /// </summary>
        public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

        public DbSet<Tablet> Tabletler { get; set; }
        public DbSet<Kullanici> Kullanicilar { get; set; }
        public DbSet<Zimmet> Zimmetler { get; set; }
        public DbSet<Schuleinstellungen> Schuleinstellungen { get; set; }
        public DbSet<Schulklasse> Schulklassen { get; set; }
        public DbSet<Vertrag> Vertraege { get; set; }
        public DbSet<TabletGemeldetVerlauf> TabletGemeldetVerlauf { get; set; }
        public DbSet<TabletStatusLog> TabletStatusLog { get; set; }
        public DbSet<AdminBenutzer> AdminBenutzer { get; set; }
        public DbSet<AuditLog> AuditLog { get; set; }
        public DbSet<Lehrkraft> Lehrkraefte { get; set; }
        public DbSet<Dokument> Dokumente { get; set; }
        public DbSet<ZimmetBild> ZimmetBilder { get; set; }
        public DbSet<EntitaetDatei> EntitaetDateien { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // TabletId is a non-nullable int, so EF Core treats this relationship as required, and
            // by default deleting a tablet deletes its assignment rows.
            modelBuilder.Entity<Zimmet>()
                .HasOne(z => z.Tablet)
                .WithMany(t => t.Zimmetler)
                .HasForeignKey(z => z.TabletId);

            // Same required shape as the tablet link, so deleting a person removes that person's
            // assignments, and their images go too through the ZimmetBild cascade.
            modelBuilder.Entity<Zimmet>()
                .HasOne(z => z.Kullanici)
                .WithMany(k => k.Zimmetler)
                .HasForeignKey(z => z.KullaniciId);

            // Aynı tablet birden fazla kez aktif olamaz
            modelBuilder.Entity<Zimmet>()
                .HasIndex(z => z.TabletId)
                .HasFilter("\"Aktif\" = 1")
                .IsUnique()
                .HasDatabaseName("IX_Zimmetler_ActiveTablet");

            modelBuilder.Entity<Vertrag>()
                .HasIndex(v => v.Vertragsnummer)
                .IsUnique();

            // Başlangıç verisi
            modelBuilder.Entity<Schuleinstellungen>().HasData(new Schuleinstellungen { Id = 1 });
            modelBuilder.Entity<Schulklasse>().HasIndex(k => k.Name).IsUnique();

            // Tablet SeriNo ve LagerplatzNr benzersiz olmalı
            modelBuilder.Entity<Tablet>().HasIndex(t => t.SeriNo).IsUnique();
            // LagerplatzNr is a nullable int, and no two tablets may share the same storage
            // number.
            modelBuilder.Entity<Tablet>().HasIndex(t => t.LagerplatzNr).IsUnique();

            // Dokuman tips → her typ yalnızca bir dokuman olabilir
            modelBuilder.Entity<Dokument>()
                .HasIndex(d => d.Typ)
                .IsUnique();

            // WithMany() without a navigation means Zimmet has no collection of images, so images
            // are reached only through ZimmetId.
            modelBuilder.Entity<ZimmetBild>()
                .HasOne(b => b.Zimmet)
                .WithMany()
                .HasForeignKey(b => b.ZimmetId)
                .OnDelete(DeleteBehavior.Cascade);

            // Vertrag → ZimmetId unique
            modelBuilder.Entity<Vertrag>()
                .HasOne(v => v.Zimmet)
                .WithMany()
                .HasForeignKey(v => v.ZimmetId);

            // The relationship is declared one-to-many, but this unique index limits each
            // assignment to one contract row at most.
            modelBuilder.Entity<Vertrag>()
                .HasIndex(v => v.ZimmetId)
                .IsUnique();

            modelBuilder.Entity<TabletGemeldetVerlauf>()
                .HasOne(v => v.Tablet)
                .WithMany()
                .HasForeignKey(v => v.TabletId)
                .OnDelete(DeleteBehavior.Cascade);

            modelBuilder.Entity<TabletStatusLog>()
                .HasOne(v => v.Tablet)
                .WithMany()
                .HasForeignKey(v => v.TabletId)
                .OnDelete(DeleteBehavior.Cascade);

            // KullaniciId is int?, which SetNull requires; deleting the person keeps the log entry
            // and clears the link.
            modelBuilder.Entity<TabletStatusLog>()
                .HasOne(v => v.Kullanici)
                .WithMany()
                .HasForeignKey(v => v.KullaniciId)
                .OnDelete(DeleteBehavior.SetNull);

            modelBuilder.Entity<AuditLog>()
                .HasOne(a => a.AdminBenutzer)
                .WithMany()
                .HasForeignKey(a => a.AdminBenutzerId)
                .OnDelete(DeleteBehavior.SetNull);

            // Each of the three optional owner keys cascades on its own, so a file row is deleted
            // when any owner it references is deleted.
            modelBuilder.Entity<EntitaetDatei>()
                .HasOne(d => d.Tablet)
                .WithMany()
                .HasForeignKey(d => d.TabletId)
                .OnDelete(DeleteBehavior.Cascade);

            modelBuilder.Entity<EntitaetDatei>()
                .HasOne(d => d.Kullanici)
                .WithMany()
                .HasForeignKey(d => d.KullaniciId)
                .OnDelete(DeleteBehavior.Cascade);

            modelBuilder.Entity<EntitaetDatei>()
                .HasOne(d => d.Lehrkraft)
                .WithMany()
                .HasForeignKey(d => d.LehrkraftId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
