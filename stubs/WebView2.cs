// Platzhalter fuer Microsoft.Web.WebView2 (nur unter Windows vorhanden): haelt Umgebung, Ziel-URL
// und Einstellungen, zeigt aber nichts an.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public string? UserDataFolder { get; private init; }

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder)
        {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new();
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : System.Windows.Forms.Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;
        /// <summary>
        /// Setting Source only stores the address here. The real control navigates to it.
        /// </summary>
        public Uri? Source { get; set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new CoreWebView2();
            return Task.CompletedTask;
        }
    }
}
