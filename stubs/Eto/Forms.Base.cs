// Stand-in for Eto.Forms (controls, containers, windows, dialogs), headless: nothing is shown, values are kept.
using Eto.Drawing;
#pragma warning disable CS0067 // events the desktop raises; nothing here does

namespace Eto.Forms
{
    public abstract class Widget
    {
        /// <summary>The default styles (Eto.Style.Add with no style name) are applied as the widget is made.</summary>
        protected Widget() { Style.ApplyDefaults(this); }
    }

    public abstract class Control : Widget
    {
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public string ToolTip { get; set; }
        public Size Size { get; set; }
        public int Width { get => Size.Width; set => Size = new Size(value, Size.Height); }
        public int Height { get => Size.Height; set => Size = new Size(Size.Width, value); }

        public event EventHandler<EventArgs> GotFocus;
        public event EventHandler<EventArgs> LostFocus;
        public event EventHandler<KeyEventArgs> KeyDown;
        public event EventHandler<MouseEventArgs> MouseDoubleClick;

        /// <summary>Nothing to repaint without a screen.</summary>
        public void Invalidate() { }

        /// <summary>A bare string where a control is expected becomes a label, as in Eto.</summary>
        public static implicit operator Control(string labelText) => new Label { Text = labelText };
    }

    public abstract class Container : Control
    {
        /// <summary>The controls this container holds directly.</summary>
        public abstract IEnumerable<Control> Controls { get; }

        /// <summary>Every control inside this container, at any depth.</summary>
        public IEnumerable<Control> Children =>
            Controls.Where(c => c != null).SelectMany(c => c is Container sub ? sub.Children.Prepend(c) : [c]);
    }

    public class Panel : Container
    {
        public Control Content { get; set; }
        public Padding Padding { get; set; }
        public Size MinimumSize { get; set; }
        public override IEnumerable<Control> Controls => Content == null ? [] : [Content];
    }

    public abstract class Window : Panel
    {
        public string Title { get; set; }
        public bool Resizable { get; set; }
        public Icon Icon { get; set; }

        /// <summary>Raised when the window comes up; the user acts on it from here.</summary>
        public event EventHandler<EventArgs> Shown;

        protected void OnShown() => Shown?.Invoke(this, EventArgs.Empty);

        public virtual void Close() { }
    }

    public class Dialog : Window
    {
        public Button DefaultButton { get; set; }
        public Button AbortButton { get; set; }

        /// <summary>No one waits at a screen: the dialog is shown, and returns once Shown has run.</summary>
        public void ShowModal(Control owner = null) => OnShown();
    }

    public class Dialog<T> : Dialog
    {
        public T Result { get; set; }

        /// <summary>Raises Shown, then returns <see cref="Result"/>: what <see cref="Close(T)"/>, or the code before showing, set.</summary>
        public new T ShowModal(Control owner = null)
        {
            OnShown();
            return Result;
        }

        public void Close(T result)
        {
            Result = result;
            Close();
        }
    }
}

namespace Eto
{
    using Eto.Forms;

    public delegate void StyleWidgetHandler<TWidget>(TWidget widget) where TWidget : Widget;

    /// <summary>Styles applied to widgets; a handler added with no style name applies to every widget of its type.</summary>
    public static class Style
    {
        static readonly List<(string Style, Type Type, Action<Widget> Handler)> Handlers = [];

        public static void Add<TWidget>(string style, StyleWidgetHandler<TWidget> handler) where TWidget : Widget
            => Handlers.Add((style, typeof(TWidget), w => handler((TWidget)w)));

        internal static void ApplyDefaults(Widget w)
        {
            foreach (var h in Handlers.ToList())
                if (h.Style == null && h.Type.IsInstanceOfType(w)) h.Handler(w);
        }
    }
}
