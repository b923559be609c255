namespace LeiheVerwaltung.Services;

using System.Runtime.InteropServices;

/// <summary>
/// Bringt ein schon offen, aber hinter anderen Programmen verdecktes Fenster wieder nach
/// vorn. Einfaches Activate() holt ein minimiertes Fenster nicht zurueck.
/// </summary>
public static class WindowFocus
{
    private const int SW_RESTORE = 9;
    private const int SW_MAXIMIZE = 3;

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    public static void Bring(nint handle)
    {
        // Restore has to come before maximize so that a minimized window is brought back first.
        ShowWindow(handle, SW_RESTORE);   // aus Minimiert wieder herstellen
        ShowWindow(handle, SW_MAXIMIZE);  // sicher im Vollbild (egal aus welchem Mischzustand)
        // The window comes to the front only after it has been restored and maximized, so it
        // appears at full size.
        SetForegroundWindow(handle);      // und in den Vordergrund
    }
}
