// Stand-in for Eto.Forms common controls, headless: they keep their values and raise their change events when set.
using Eto.Drawing;
#pragma warning disable CS0067 // Paint is raised by the desktop only

namespace Eto.Forms
{
    public enum VerticalAlignment { Stretch, Top, Center, Bottom }
    public enum WrapMode { None, Word, Character }
    public enum Orientation { Horizontal, Vertical }
    public enum BorderType { Bezel, Line, None }

    [Flags]
    public enum Keys { None = 0, Enter = 0x1F }

    public class KeyEventArgs : EventArgs
    {
        public Keys Key { get; }
        public bool Handled { get; set; }
    }

    public class MouseEventArgs : EventArgs { }

    public class PaintEventArgs : EventArgs
    {
        public Graphics Graphics { get; }
    }

    public abstract class CommonControl : Control
    {
        public Font Font { get; set; }
    }

    public abstract class TextControl : CommonControl
    {
        string _text = "";

        public event EventHandler<EventArgs> TextChanged;
        public Color TextColor { get; set; } = SystemColors.ControlText;

        public virtual string Text
        {
            get => _text;
            set
            {
                value ??= "";
                if (value == _text) return;
                _text = value;
                TextChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class Label : TextControl
    {
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Top;
        public WrapMode Wrap { get; set; } = WrapMode.Word;
    }

    public class Button : TextControl
    {
        public event EventHandler<EventArgs> Click;

        /// <summary>Clicks the button as the user would.</summary>
        public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
    }

    public class TextBox : TextControl
    {
        public string PlaceholderText { get; set; }
    }

    public class CheckBox : TextControl
    {
        bool? _checked = false;

        public event EventHandler<EventArgs> CheckedChanged;

        public bool? Checked
        {
            get => _checked;
            set
            {
                if (value == _checked) return;
                _checked = value;
                CheckedChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class RadioButton : TextControl
    {
        readonly List<RadioButton> _group;
        bool _checked;

        /// <summary>Buttons made with the same controller form one group: checking one unchecks the others.</summary>
        public RadioButton(RadioButton controller = null)
        {
            _group = controller?._group ?? [];
            _group.Add(this);
        }

        public event EventHandler<EventArgs> CheckedChanged;

        public bool Checked
        {
            get => _checked;
            set
            {
                if (value == _checked) return;
                _checked = value;
                if (value)
                    foreach (var other in _group)
                        if (other != this) other.Checked = false;
                CheckedChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class NumericStepper : CommonControl
    {
        double _value;

        public event EventHandler<EventArgs> ValueChanged;
        public double MinValue { get; set; } = double.MinValue;
        public double MaxValue { get; set; } = double.MaxValue;
        public int DecimalPlaces { get; set; }

        public double Value
        {
            get => _value;
            set
            {
                value = Math.Clamp(value, MinValue, MaxValue);
                if (value == _value) return;
                _value = value;
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class ImageView : Control
    {
        public Image Image { get; set; }
    }

    /// <summary>Nothing is ever painted: no screen asks for it.</summary>
    public class Drawable : Panel
    {
        public event EventHandler<PaintEventArgs> Paint;
    }
}
