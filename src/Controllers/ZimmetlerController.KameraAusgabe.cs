/*
 * Issues a camera to the contract that is currently on a tablet. The route id is matched to a
 * tablet's DeviceId and the form field barcode to a camera, and both are checked before anything
 * is written. A single transaction then loads the contract and its user, binds the camera to the
 * contract if the contract has none, creates a barcode PDF, rejects a second issue of the same
 * barcode under that contract, and stores a new Zimmet record.
 */
using LeiheVerwaltung.Data;
using LeiheVerwaltung.Models;
using LeiheVerwaltung.Services;
using LeiheVerwaltung.Services.Backup;
using LeiheVerwaltung.Services.Interfaces;
using LeiheVerwaltung.Services.Vertrag;
using LeiheVerwaltung.Utils;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace LeiheVerwaltung.Controllers
{
    public partial class ZimmetlerController : ControllerBase
    {
        [HttpPost]
        [Route("{id}/zimmet")]
        public async Task<IActionResult> PostZimmet()
        {
            return await ExceptionHandler.Handle(async () =>
            {
                // The {id} route segment is the tablet's DeviceId, not its primary key, and is
                // read from the route values rather than bound as a parameter.
                String id = RouteData.Values["id"] as string;

                var tablet = await ExceptionHandler.DBSessionCall(async (db) =>
                {
                    return await db.Tablets.Where((t) => t.DeviceId == id).FirstOrDefaultAsync();
                });

                if (tablet == null) {
                    return BadRequest(new { errorCode = ErrorCode.FALSCHE_TABLET_ID});
                }

                // Only a tablet that is currently lent out has a contract that a camera can be
                // issued to.
                if (tablet.GeraetStatus != GeraetStatus.Verliehen) {
                    return BadRequest(new { errorCode = ErrorCode.KEIN_AKTIVE_VERTAG, });
                }

                var barcode = (await Request.ReadFormAsync())["barcode"];

                var kamera = await ExceptionHandler.DBSessionCall(async (db) =>
                {
                    return await db.Kameras.Where((k) => k.Barcode == barcode.ToString()).FirstOrDefaultAsync();
                });

                if (kamera == null) {
                    return BadRequest(new { errorCode = ErrorCode.FALSCHE_BARCODE});
                }

                var zimmet = new Zimmet();
                zimmet.Id = Guid.NewGuid().ToString();
                // DeviceID stores the tablet's primary key Id, not the DeviceId taken from the
                // route.
                zimmet.DeviceID = tablet.Id;
                zimmet.VartagId = tablet.VertragId;
                // The UTC time is converted to a local-time string by the time zone service before
                // it is stored.
                zimmet.ZimmetTimestamp = _timeZone.SystemUtcToLocalString(DateTime.UtcNow);
                zimmet.Barcode = kamera.Barcode;

                Models.Vertrag vertrag;
                Models.Kullanici kullanici;

                await ExceptionHandler.DBSessionCall(async (db) =>
                {
                    // The lookups and writes share this transaction, so the camera binding and the
                    // new Zimmet are saved together or not at all.
                    using var transaction = await db.Database.BeginTransactionAsync();

                    try
                    {
                        vertrag = await db.Vertraegs.Where((v) => v.Id == tablet.VertragId).FirstOrDefaultAsync();

                        if (vertrag == null) {
                            throw new ZimmetlerException(ErrorCode.FALSCHE_TABLET_ID);
                        }

                        kullanici = await db.Kullanicis.Where((k) => k.Id == vertrag.UserId).FirstOrDefaultAsync();

                        if (kullanici == null) {
                            throw new ZimmetlerException(ErrorCode.FALSCHE_TABLET_ID);
                        }

                        // A contract holds at most one camera. If a different camera is already
                        // bound, MEHRERE_KAMERAS is raised, and if the same camera is bound, the
                        // request proceeds.
                        Kamera vertragKamera = await db.Kameras.Where((k) => k.VertragId == vertrag.Id).FirstOrDefaultAsync();

                        if (vertragKamera != null) {
                            if (vertragKamera.Id != kamera.Id) {
                                throw new ZimmetlerException(ErrorCode.MEHRERE_KAMERAS);
                            }
                        } else {
                            // The camera was loaded in an earlier DBSessionCall, so it is attached
                            // here for the VertragId change to be tracked and written by
                            // SaveChangesAsync.
                            db.Kameras.Attach(kamera);
                            kamera.VertragId = vertrag.Id;
                        }

                        await BarcodePrinter.CreateAndSaveBarcodePDF(vertrag,kullanici,kamera);

                        // A count above zero means this barcode was already issued under the
                        // contract, so the insert is aborted.
                        int result = await db.Zimmets.Where((z) => z.VartagId == tablet.VertragId && z.Barcode == zimmet.Barcode).CountAsync();

                        if (result != 0) {
                            throw new ZimmetlerException(ErrorCode.ZIMMET_FEHLER, "Angegebene Kamera, wird bereits von diesem Vertrag zirmet");
                        }

                        await db.Zimmets.AddAsync(zimmet);
                        await db.SaveChangesAsync();

                        await transaction.CommitAsync();
                    }
                    catch (Exception ex)
                    {
                        // Rolling back also discards the camera binding, and the exception goes on
                        // to the outer handler.
                        await transaction.RollbackAsync();
                        throw ex;
                    }
                });

                Console.WriteLine($"Zimmet Datum: {zimmet.ZimmetTimestamp}");

                // The response is built from the in-memory record after the commit.
                return Ok(new
                {
                    id = zimmet.Id,
                    deviceId = zimmet.DeviceID,
                    vertragId = zimmet.VartagId,
                    zimmetTimestamp = zimmet.ZimmetTimestamp,
                    barcode = zimmet.Barcode,
                });
            });
        }
    }
}
