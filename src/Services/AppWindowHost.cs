/*
 * Hosts one WebView2 window on its own STA thread and controls how that window may be closed. Run
 * blocks its caller while RunOnStaThread builds the form, stores it in _form and runs the message
 * loop. Other threads close the window by marshalling onto the stored form with Invoke. They set
 * _schliessenErlaubt first so the FormClosing handler lets the close through, while Angemeldet
 * decides whether a user-initiated close asks for confirmation. When the form closes, _form is
 * cleared and the beendet callback runs.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LeiheVerwaltung.Services
{
    /// <summary>
    /// Hält das LeihManager-Fenster (WebView2). Angemeldet=true, solange jemand im
    /// Programm angemeldet ist; dann wird vor dem Schliessen per Meldung nachgefragt.
    /// </summary>
    public static class AppWindowHost
    {
        /// <summary>
        /// Assigned just before Application.Run and reset to null in FormClosed, so methods copy it
        /// to a local before checking and using it.
        /// </summary>
        private static Form _form;

        /// <summary>
        /// Volatile because other threads write it while the UI thread reads it in FormClosing.
        /// </summary>
        private static volatile bool _schliessenErlaubt;
        public static volatile bool Angemeldet;

        public static bool Offen
        {
            // A form that exists but is not yet visible counts as not open.
            get { return _form != null && !_form.IsDisposed && _form.Visible; }
        }

        /// <summary>
        /// Startet das WebView2-Fenster auf einem eigenen STA-Thread und blockiert, bis es
        /// geschlossen wird.
        /// </summary>
        public static void Run(string url, string webViewDatenOrdner, Action beendet)
        {
            var thread = new Thread(() =>
            {
                RunOnStaThread(url, webViewDatenOrdner, beendet);
            });
            // WinForms and WebView2 need a single-threaded apartment, so this must be set before
            // Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The calling thread stays blocked for the whole lifetime of the window.
            thread.Join();
        }

        /// <summary>Schliesst das Fenster ohne Rückfrage.</summary>
        public static void SchliessenVomServer()
        {
            // The local copy keeps the check and the Invoke on the same form even if FormClosed
            // clears _form meanwhile.
            var f = _form;
            if (f == null || f.IsDisposed) return;
            _schliessenErlaubt = true;
            // Any exception from Invoke is swallowed, so this method never throws.
            try { f.Invoke((Action)f.Close); } catch { }
        }

        /// <summary>
        /// Fragt vor dem Schliessen nach, solange jemand angemeldet ist.
        /// Gibt es kein Fenster oder ist niemand angemeldet, wird sofort geschlossen.
        /// </summary>
        public static bool BestaetigungSchliessen()
        {
            var form = _form;
            if (form == null || form.IsDisposed) return true;
            // With nobody logged in there is nothing to confirm; the flag lets FormClosing pass
            // the close.
            if (!Angemeldet)
            {
                _schliessenErlaubt = true;
                form.Invoke((Action)form.Close);
                return true;
            }
            try
            {
                // The dialog runs on the UI thread, so the caller waits for the user's answer;
                // true means the window was closed, false means the user cancelled.
                return form.Invoke(() =>
                {
                    var antwort = MessageBox.Show(
                        "Ihre Daten wurden gespeichert.\n\nLeihManager jetzt beenden?",
                        "LeihManager", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                    if (antwort != DialogResult.OK) return false;
                    _schliessenErlaubt = true;
                    form.Close();
                    return true;
                });
            }
            catch
            {
                // A failed Invoke is reported as not closed.
                return false;
            }
        }

        private static void RunOnStaThread(string url, string webViewDatenOrdner, Action beendet)
        {
            Application.EnableVisualStyles();

            var form = new Form
            {
                Text = "LeihManager " + typeof(AppWindowHost).Assembly.GetName().Version?.ToString(3),
                Width = 1280,
                Height = 800,
                StartPosition = FormStartPosition.CenterScreen,
                WindowState = FormWindowState.Maximized // LeihManager startet maximiert
            };

            var web = new WebView2 { Dock = DockStyle.Fill };
            form.Controls.Add(web);

            // X/Alt+F4 fragen nur nach, wenn jemand angemeldet ist und das Schliessen
            // nicht schon freigegeben wurde.
            form.FormClosing += (_, e) =>
            {
                // The prompt is skipped for closes that were already approved and whenever nobody
                // is logged in.
                if (_schliessenErlaubt || !Angemeldet) return;
                var antwort = MessageBox.Show(
                    "Ihre Daten wurden gespeichert.\n\nLeihManager jetzt beenden?",
                    "LeihManager", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                // Cancelling the closing event keeps the window open.
                if (antwort == DialogResult.Cancel) e.Cancel = true;
            };

            form.FormClosed += (_, _) =>
            {
                _form = null;
                // Runs on the STA thread after the form has closed.
                beendet();
            };

            form.Shown += async (_, _) =>
            {
                // Maximizing again and activating brings the now visible window to the front.
                form.WindowState = FormWindowState.Maximized;
                form.Activate();
                try
                {
                    // A null browser folder uses the installed runtime; user data goes to the
                    // given folder.
                    var env = await CoreWebView2Environment.CreateAsync(null, webViewDatenOrdner);
                    await web.EnsureCoreWebView2Async(env);
                    // DevTools are switched off before the first navigation.
                    web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    web.Source = new Uri(url);
                }
                catch (Exception ex)
                {
                    // Ohne WebView2 wird das Fenster ohne Rückfrage geschlossen.
                    _schliessenErlaubt = true;
                    MessageBox.Show(
                        "LeihManager konnte das Fenster nicht öffnen.\n\n" + ex.Message +
                        "\n\nBitte prüfen Sie, ob die Microsoft Edge WebView2-Laufzeit installiert ist.",
                        "LeihManager - Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    form.Close();
                }
            };

            // Set before Application.Run, which blocks this thread until the form closes.
            _form = form;
            Application.Run(form);
        }
    }
}
