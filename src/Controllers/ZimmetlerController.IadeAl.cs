/*
 * Records the return of a lent tablet in two phases that share one database transaction. The first
 * phase checks the caller and the assignment and, while the assignment is still open, ends the
 * rental through one of two LeiheFunctions calls, chosen by whether the caller has a
 * FirmaKullanici. The second phase reloads the assignment, marks it returned, updates the tablet
 * and commits. Notifications, mail jobs and the return PDF come only after the commit, so a
 * failure there still reports success, while any failure before the commit returns an error and
 * nothing is saved.
 */
using System.Security.Claims;
using LeiheVerwaltung.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace LeiheVerwaltung.Controllers
{
    public partial class ZimmetlerController : ControllerBase
    {
        /// <summary>
        /// Takes the assignment id from the route and the return details (condition note, tablet
        /// statuses, optional baglangic) from the body.
        /// </summary>
        public async Task<IActionResult> IadeAl(int id, [FromBody] IadeDto dto)
        {
            // The transaction covers both try blocks. Because of await using, it is disposed on
            // every return path, and EF Core rolls back a transaction that was never committed, so
            // the early returns and the first catch discard any pending work.
            await using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                string? islemYapanId = User.FindFirstValue(ClaimTypes.NameIdentifier);
                if (string.IsNullOrEmpty(islemYapanId))
                    return Unauthorized("İşlemi yapan personel belirlenemedi.");
                var kullanici = await _context.Kullanicilar.FindAsync(islemYapanId);

                var zimmet = await _context.Zimmetler
                    .Include(z => z.Kullanici)
                    .FirstOrDefaultAsync(z => z.Id == id);

                if (zimmet == null)
                    return NotFound("Zimmet kaydı bulunamadı.");

                // Only an assignment with no receiver yet counts as open. An assignment that was
                // already returned skips rental termination and goes straight to the second phase,
                // which overwrites its return data.
                if (zimmet.TeslimAlanId == null)
                {
                    // Another open assignment for the same tablet, excluding this one, blocks the
                    // return with 400.
                    bool tabletAktifMi = await _context.Zimmetler
                        .AnyAsync(z => z.TabletId == zimmet.TabletId && z.TeslimAlanId == null && z.Id != id);

                    if (tabletAktifMi)
                        return BadRequest("Bu tablet hala aktif bir zimmetle kullanımda.");

                    // The contract row with Id 1 supplies KullaniciInDays. Without that row, no
                    // rental is ended and the return still proceeds.
                    var vertrag = await _context.Vertrag.FirstOrDefaultAsync(v => v.Id == 1);
                    if (vertrag != null)
                    {
                        var alislar = await _context.Zimmetler
                            .Where(z => z.TabletId == zimmet.TabletId && z.TeslimAlanId == null)
                            .Select(z => z.ZimmetTarihi)
                            .ToListAsync();

                        if (alislar.Any())
                        {
                            // The check above ruled out other open records, so this list normally
                            // holds only this assignment's ZimmetTarihi. For example, a
                            // ZimmetTarihi on the 1st with KullaniciInDays 14 gives a planned
                            // return on the 15th; with several dates, the earliest sum wins.
                            var planlananIadeTarihi = alislar
                                .Select(t => (DateTime?)t.AddDays(vertrag.KullaniciInDays))
                                .Min();
                            if (planlananIadeTarihi != null)
                            {
                                int result = -1;
                                // If the caller's id is not found in Kullanicilar, neither
                                // termination call runs.
                                if (kullanici != null&&kullanici.FirmaKullanici==null)
                                    result = await LeiheFunctions.KiraSonlandirAsync(
                                        _context,
                                        zimmet.TabletId,
                                        planlananIadeTarihi.Value);
                                else if(kullanici != null && kullanici.FirmaKullanici != null)
                                    result = await LeiheFunctions.KiraSonlandirFirma(
                                        _context,
                                        zimmet.TabletId,
                                        planlananIadeTarihi.Value);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Nothing was committed at this point, and disposing the transaction discards the
                // partial work; the message says the return was not recorded.
                return StatusCode(500, $"Kiralama sonlandırılırken bir hata oluştu, iade kaydedilmedi: {ex.Message}");
            }
            // This flag lets the catch below tell a failure before the commit from one after it.
            bool commitEdildi = false;
            try
            {
                // The first phase already returned Unauthorized for an empty id, which backs the
                // null-forgiving operator here.
                string islemYapanId = User.FindFirstValue(ClaimTypes.NameIdentifier)!;
                var kullanici = await _context.Kullanicilar.FindAsync(islemYapanId);

                var zimmet = await _context.Zimmetler
                    .Include(z => z.Kullanici)
                    .FirstOrDefaultAsync(z => z.Id == id);

                if (zimmet == null)
                    return NotFound("Zimmet kaydı bulunamadı.");

                // These changes stay pending until the SaveChangesAsync and commit further down.
                zimmet.IadeTarihi = DateTime.Now;
                zimmet.TeslimAlanId = islemYapanId;
                zimmet.AlisKondu = dto.AlisKondu;
                zimmet.KullanimDurumu = false;
                zimmet.SSID = string.Empty;

                // A masked network password is rechecked against the tablet's stored encrypted
                // SsidPass. The mask stays only if decryption yields a value; otherwise SsPass
                // becomes null.
                if (zimmet.SsPass == "****")
                {
                    string? encryptedSsPass = await _context.Tabletler
                        .Where(t => t.TabletId == zimmet.TabletId)
                        .Select(t => t.SsidPass)
                        .FirstOrDefaultAsync();

                    string? hashedPassword = _passwordEncryptionService.DecryptPassword(encryptedSsPass);
                    zimmet.SsPass = hashedPassword != null ? "****" : null;
                }

                // Tablet durumunu güncelle
                var tablet = await _context.Tabletler.FindAsync(zimmet.TabletId);
                // A missing tablet row skips the status update, but the assignment changes are
                // still saved.
                if (tablet != null)
                {
                    tablet.TabletStatu = dto.Status;
                    tablet.FonksiyonelStatu = dto.FonksiyonelDurum;
                }

                // The write happens inside the transaction and becomes durable only at the commit
                // below.
                await _context.SaveChangesAsync();

                // Son durumu göndermek için hafif zimmet bilgilerini tabletin en son zimmet kaydından çek.
                var sonDto = await _context.Zimmetler
                    .Where(z => z.TabletId == zimmet.TabletId)
                    .OrderByDescending(z => z.ZimmetTarihi)
                    .Select(t => new
                    {
                        t.UserId,
                        t.Kullanici.Isim,
                        t.TeslimAlindigiTarih,
                        t.IstenilenIadeTarihi,
                        t.IadeTarihi,
                        t.TabletSeriNo
                    })
                    .FirstOrDefaultAsync();

                // Print Worker için de aynı bilgileri önceden çek
                var tabletModelAdi = await _context.Tabletler
                    .Where(t => t.TabletId == zimmet.TabletId)
                    .Select(t => t.TabletModel.ModelAdi)
                    .FirstOrDefaultAsync();

                // TeslimAlanId was just set to the caller, so this reads the caller's own name for
                // the PDF.
                var iadeAlanKisi = await _context.Kullanicilar
                    .Where(k => k.Id == zimmet.TeslimAlanId)
                    .Select(k => k.Isim)
                    .FirstOrDefaultAsync();

                // Everything after this line runs outside the transaction. Errors from here on can
                // no longer undo the return.
                await transaction.CommitAsync();
                commitEdildi = true;

                // Falls back to "Bilinmeyen Tablet" when the model name is missing.
                var tabletAdi = await _context.Tabletler
                    .Where(t => t.TabletId == zimmet.TabletId)
                    .Select(t => t.TabletModel.ModelAdi)
                    .FirstOrDefaultAsync() ?? "Bilinmeyen Tablet";

                var tabletSeriNo = zimmet.TabletSeriNo ?? "Bilinmeyen";
                var personelAd = await _context.Kullanicilar
                    .Where(b => b.Id == islemYapanId)
                    .Select(b => b.Isim)
                    .FirstOrDefaultAsync() ?? "Bilinmeyen Personel";

                // Bildirim ve mail içeriğinde personel adını kullan
                var bildirimBaslik = $"🔔 Tablet Teslim Alındı";
                // The message names the tablet, the person who held it and the receiving staff
                // member, with placeholders for any missing names.
                var bildirimMesaj = $"{tabletSeriNo} seri nolu {tabletAdi} marka tablet veren {zimmet.Kullanici?.Isim ?? "Bilinmeyen"} adlı personelden {personelAd} tarafından teslim alındı.";
                var bildirimSayfa = "Serviste";

                // Bildirimleri oluştur
                var adimBildirimler = new List<Bildirim>();

                // Notifications go to users with TaskIzin and GorevId 1010, excluding the caller.
                // Each recipient gets a separate unread Bildirim with a fresh Guid.
                var bildirimGonderilecekKullanicilar = await _context.Kullanicilar
                    .Where(u => u.TaskIzin && u.Id != islemYapanId && u.GorevId == 1010)
                    .ToListAsync();

                foreach (var kullanici2 in bildirimGonderilecekKullanicilar)
                    adimBildirimler.Add(new Bildirim
                    {
                        Id = Guid.NewGuid(),
                        Title = bildirimBaslik,
                        Message = bildirimMesaj,
                        SayfaAdi = bildirimSayfa,
                        UserId = kullanici2.Id,
                        KullanimDurumu = false,
                        OlusturmaTarihi = ZamanYardimcisi.Simdi,
                        IstekId = null,
                        ZimmetId = null
                    });

                // Toplu kayıt
                if (adimBildirimler.Any())
                {
                    // This save runs on its own after the commit, so a failure here still yields a
                    // success response.
                    _context.Bildirimler.AddRange(adimBildirimler);
                    await _context.SaveChangesAsync();
                }

                // SignalR bildirimlerini Background Service ile gönder
                var realTimeJobs = _backgroundJobService.PrepareRealTimeJobs(adimBildirimler, con: 0);
                // PrepareRealTimeJobs is called even when the list is empty.
                _backgroundJobService.QueueRealTimeNotifications(realTimeJobs.adimRtJobs);

                // Mail recipients use the same role and caller filter, but depend on MailIzin
                // rather than TaskIzin.
                var onlara = await _context.Kullanicilar
                    .Where(u => u.MailIzin && u.Id != islemYapanId && u.GorevId == 1010)
                    .Select(u => u.Email)
                    .ToListAsync();

                if (onlara != null)
                {
                    var hazirMailler = _mailService.PrepareReceivingMailsAsync(
                        onlara: onlara,
                        onunla: null,
                        tabletAdimSeriNo: null,
                        tabletAdimSeriNos: null,
                        subject: bildirimBaslik,
                        message: bildirimMesaj
                    );

                    _backgroundJobService.QueueEmailNotifications(hazirMailler);
                }

                string? generatePdf = null;
                if (sonDto != null)
                {
                    // The PDF data comes from the tablet's most recent assignment by ZimmetTarihi.
                    // If any of its dates is null, .Value throws, and the post-commit catch turns
                    // that into a success response with no PDF. When baglangic is set, CustomText
                    // puts the early-return sentence before the AlisKondu note.
                    generatePdf = await _zimmetPrintService.GeneratePdfAsync(_context, new ZimmetPrintRequest(
                        RequestType: "Return",
                        TabletId: zimmet.TabletId,
                        TabletTitle: tabletModelAdi,
                        EmployeeName: iadeAlanKisi,
                        ReceiverName: sonDto.Isim!,
                        TakingDate: sonDto.TeslimAlindigiTarih!.Value,
                        ReturnDate: sonDto.IadeTarihi!.Value,
                        PlannedReturnDate: sonDto.IstenilenIadeTarihi!.Value,
                        CustomText: dto.baglangic != null
                            ? $"Zimmet {dto.baglangic} tarihinden önce iade alındığı için kiralama süresi sonlandırıldı. {dto.AlisKondu}"
                            : dto.AlisKondu
                    ));

                    if (generatePdf != null)
                    {
                        // Storing the PDF is queued only when generation returned content.
                        await _backgroundJobService.EnqueueZimmetPrintReturnPersistAsync(
                            generatePdf,
                            pdfType: "Return",
                            tabletSeriNo: sonDto.TabletSeriNo,
                            tabletId: zimmet.TabletId);
                    }
                }

                return Ok(new
                {
                    success = true,
                    message = "Cihaz iadesi başarıyla tamamlandı, sarfiyat tarihçesi oluşturuldu ve bildirimler gönderildi.",
                    generatePdf = generatePdf
                });
            }
            catch (Exception ex)
            {
                // After a commit the return is already stored, so the response is 200 with success
                // true and the error text.
                if (commitEdildi)
                    return Ok(new { success = true, message = $"Cihaz iadesi kaydedildi, ancak sonraki adımlarda bir hata oluştu: {ex.Message}", generatePdf = (string?)null });
                // Before the commit, the rollback discards the pending changes, and the 500
                // response includes the inner exception's message, or "Yok" when there is none.
                await transaction.RollbackAsync();
                return StatusCode(500, $"İade işlemi sırasında bir hata oluştu: {ex.Message} Inner: {ex.InnerException?.Message ?? "Yok"}");
            }
        }
    }
}
