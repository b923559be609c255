// Platzhalter fuer die Teile von System.Windows.Forms, die Program.cs und AppWindowHost nennen;
// Windows Forms gibt es auf diesen Rechnern nicht. Ein Fenster oeffnet sich hier nie (.NET lehnt
// ausserhalb von Windows den STA-Thread ab): Close loest FormClosing und, wenn nicht abgebrochen,
// FormClosed aus, Invoke fuehrt den Delegaten aus, MessageBox schreibt auf die Fehlerausgabe und
// antwortet mit der ersten Schaltflaeche, FolderBrowserDialog antwortet mit Abbrechen.
namespace System.Windows.Forms;

public enum DialogResult { None = 0, OK = 1, Cancel = 2 }
public enum MessageBoxButtons { OK = 0, OKCancel = 1 }
public enum MessageBoxIcon { None = 0, Error = 16, Information = 64 }
public enum FormStartPosition { Manual = 0, CenterScreen = 1 }
public enum FormWindowState { Normal = 0, Minimized = 1, Maximized = 2 }
public enum DockStyle { None = 0, Fill = 5 }

public static class MessageBox
{
    public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        Console.Error.WriteLine($"{caption}: {text}");
        return DialogResult.OK;
    }
}

public sealed class FolderBrowserDialog : IDisposable
{
    public string Description { get; set; } = "";
    public bool UseDescriptionForTitle { get; set; }
    public bool ShowNewFolderButton { get; set; }
    public string SelectedPath { get; set; } = "";
    public DialogResult ShowDialog() => DialogResult.Cancel;
    public void Dispose() { }
}

public class Control
{
    public DockStyle Dock { get; set; }
    public List<Control> Controls { get; } = new();
    public bool Visible { get; set; }
    public bool IsDisposed { get; protected set; }
    public object? Invoke(Delegate method) => method.DynamicInvoke();
    public T Invoke<T>(Func<T> method) => method();
}

public class FormClosingEventArgs : EventArgs
{
    public bool Cancel { get; set; }
}

public class FormClosedEventArgs : EventArgs { }

public class Form : Control
{
    private readonly ManualResetEventSlim _geschlossen = new();
    public string Text { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public FormStartPosition StartPosition { get; set; }
    public FormWindowState WindowState { get; set; }
    public event EventHandler<FormClosingEventArgs>? FormClosing;
    public event EventHandler<FormClosedEventArgs>? FormClosed;
    public event EventHandler? Shown;

    public void Activate() { }

    public void Close()
    {
        if (IsDisposed) return;
        var e = new FormClosingEventArgs();
        FormClosing?.Invoke(this, e);
        if (e.Cancel) return;
        Visible = false;
        IsDisposed = true;
        FormClosed?.Invoke(this, new FormClosedEventArgs());
        _geschlossen.Set();
    }

    internal void Zeige()
    {
        Visible = true;
        Shown?.Invoke(this, EventArgs.Empty);
        _geschlossen.Wait();
    }
}

public static class Application
{
    public static void EnableVisualStyles() { }
    public static void Run(Form form) => form.Zeige();
}
