// Stand-in for Eto.Forms application services (Application, UITimer, Clipboard, MessageBox, menus), headless.
using System.Collections.ObjectModel;

namespace Eto.Forms
{
    /// <summary>The host creates it once, as Rhino does; there is no event loop, so work runs when asked.</summary>
    public class Application : Widget
    {
        public Application() { Instance = this; }

        public static Application Instance { get; private set; }

        /// <summary>Runs the action at once: the caller's thread is the only UI thread here.</summary>
        public void AsyncInvoke(Action action) => action();

        /// <summary>One pass of the UI loop: every started timer elapses once.</summary>
        public void RunIteration()
        {
            foreach (var t in UITimer.Running.ToList()) t.Tick();
        }
    }

    /// <summary>Elapses only when the host runs an iteration of the UI loop (Application.RunIteration).</summary>
    public class UITimer : Widget
    {
        internal static readonly List<UITimer> Running = [];

        public event EventHandler<EventArgs> Elapsed;
        public double Interval { get; set; } = 1;
        public bool Started => Running.Contains(this);

        public void Start()
        {
            if (!Started) Running.Add(this);
        }

        public void Stop() => Running.Remove(this);

        internal void Tick() => Elapsed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>One clipboard for the process, as the desktop has one for the session.</summary>
    public class Clipboard : Widget
    {
        static string _text;
        public string Text { get => _text; set => _text = value; }
    }

    public class FileFilter
    {
        public FileFilter(string name, params string[] extensions) { Name = name; Extensions = extensions; }
        public string Name { get; set; }
        public string[] Extensions { get; set; }
    }

    public abstract class FileDialog : Widget
    {
        public string Title { get; set; }
        public string FileName { get; set; }
        public Collection<FileFilter> Filters { get; } = [];

        /// <summary>Ok when a file has been chosen (FileName set), else Cancel, as when the user closes it.</summary>
        public DialogResult ShowDialog(Control parent) => string.IsNullOrEmpty(FileName) ? DialogResult.Cancel : DialogResult.Ok;
    }

    public class OpenFileDialog : FileDialog { }

    public enum DialogResult { None, Ok, Cancel, Yes, No, Abort, Ignore, Retry }
    public enum MessageBoxButtons { OK, OKCancel, YesNo, YesNoCancel }
    public enum MessageBoxType { Information, Warning, Error, Question }
    public enum MessageBoxDefaultButton { Default, OK, Yes = OK, No, Cancel }

    /// <summary>Prints the message and answers with the default button: no one is there to press another.</summary>
    public static class MessageBox
    {
        public static DialogResult Show(Control parent, string text, string caption, MessageBoxType type = MessageBoxType.Information) =>
            Show(text, caption, MessageBoxButtons.OK, type);

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons,
            MessageBoxType type = MessageBoxType.Information, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Default)
        {
            Console.WriteLine($"[{type}] {caption}: {text}");
            bool yesNo = buttons is MessageBoxButtons.YesNo or MessageBoxButtons.YesNoCancel;
            return defaultButton switch
            {
                MessageBoxDefaultButton.No => DialogResult.No,
                MessageBoxDefaultButton.Cancel => DialogResult.Cancel,
                _ => yesNo ? DialogResult.Yes : DialogResult.Ok,
            };
        }
    }

    public abstract class Menu : Widget { }

    public abstract class MenuItem : Menu
    {
        public event EventHandler<EventArgs> Click;
        public string Text { get; set; }

        /// <summary>Chooses the item as the user would.</summary>
        public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
    }

    public class ButtonMenuItem : MenuItem
    {
        public ButtonMenuItem() { }
        public ButtonMenuItem(EventHandler<EventArgs> click) { Click += click; }
    }

    public class SeparatorMenuItem : MenuItem { }

    public class MenuItemCollection : Collection<MenuItem> { }

    public class ContextMenu : Menu
    {
        public MenuItemCollection Items { get; } = [];

        /// <summary>Raised as the menu opens; the user picks an item from here.</summary>
        public event EventHandler<EventArgs> Opening;

        /// <summary>Nothing pops up without a screen: the menu opens (Opening) and closes at once.</summary>
        public void Show(Control relativeTo) => Opening?.Invoke(this, EventArgs.Empty);
    }
}
