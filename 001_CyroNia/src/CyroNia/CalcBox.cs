/*
 * Keeps a clamped, rounded double behind a text box that accepts arithmetic, plus a grey
 * "(varies)" placeholder state for when a shared value differs. Typed text is read by Commit on
 * Enter or focus loss and evaluated by a small recursive-descent parser (TryEvaluate, then
 * ParseExpr, ParseTerm and ParseFactor). The result goes through the Value setter; if parsing
 * fails, the previous display or the placeholder comes back. The _updating flag is raised around
 * every programmatic Text assignment, so Commit returns early if it runs while the box rewrites
 * its own text. Of these paths, only the Value setter raises ValueChanged.
 */
using System;
using System.Globalization;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace CyroNia
{
    /// <summary>
    /// Arithmetic-enabled numeric input box with a multi-selection "varies" state.
    /// Text is committed on Enter and on focus loss.
    /// </summary>
    public class CalcBox : TextBox
    {
        /// <summary>
        /// Commit compares Text with this string to tell an untouched placeholder from real input.
        /// </summary>
        public const string VariesText = "(varies)";

        /// <summary>
        /// Last accepted value, already clamped and rounded; Clamp also returns it in place of NaN
        /// or infinite input.
        /// </summary>
        private double _value;
        private bool _updating;
        private bool _varies;
        /// <summary>
        /// Captured on the first SetVaries call so ClearVaries can undo the grey; _haveNormalColor
        /// records that the capture happened.
        /// </summary>
        private Color _normalColor;
        private bool _haveNormalColor;

        public double MinValue { get; set; } = double.MinValue;
        public double MaxValue { get; set; } = double.MaxValue;
        /// <summary>
        /// Used both for rounding in Clamp and for the number of optional digits shown in Text;
        /// negative values act as zero.
        /// </summary>
        public int DecimalPlaces { get; set; } = 3;
        public bool IsVaries => _varies;

        public event EventHandler<EventArgs> ValueChanged;

        public CalcBox()
        {
            ToolTip = "Accepts arithmetic, e.g. 3500/2, 0.6*3, (1200+300)/1000";
            KeyDown += (s, e) =>
            {
                // Marking the key handled stops Enter from being processed further after the
                // commit.
                if (e.Key == Keys.Enter)
                {
                    Commit();
                    e.Handled = true;
                }
            };
            LostFocus += (s, e) => Commit();
            GotFocus += (s, e) =>
            {
                // Only the text is cleared, and _varies stays true, so a box left empty returns to
                // the placeholder on the next commit.
                if (_varies)
                {
                    _updating = true;
                    Text = "";
                    _updating = false;
                }
            };
        }

        /// <summary>Puts the box into the "(varies)" state without firing ValueChanged.</summary>
        public void SetVaries()
        {
            // The colour is captured only once, so a second SetVaries call does not store the grey
            // as the normal colour.
            if (!_haveNormalColor)
            {
                _normalColor = TextColor;
                _haveNormalColor = true;
            }
            _varies = true;
            _updating = true;
            Text = VariesText;
            TextColor = Colors.Gray;
            _updating = false;
        }

        /// <summary>Leaves the "varies" state and restores the normal text colour.</summary>
        private void ClearVaries()
        {
            if (!_varies) return;
            _varies = false;
            if (_haveNormalColor) TextColor = _normalColor;
        }

        public double Value
        {
            get => _value;
            set
            {
                // Clamping comes before the comparison, so the change test uses the value as it
                // will be stored.
                var clamped = Clamp(value);
                var changed = _varies || Math.Abs(clamped - _value) > 1e-12;   // leaving "(varies)" is a change, even to the hidden value
                _value = clamped;
                ClearVaries();
                _updating = true;
                // The format for 3 places is "0.###", so 2.5 shows as "2.5" and 1750 as "1750",
                // with no trailing zeros.
                Text = clamped.ToString("0." + new string('#', Math.Max(0, DecimalPlaces)),
                    CultureInfo.InvariantCulture);
                _updating = false;
                // The event fires only after Text is rewritten and _updating is cleared, so
                // handlers see a consistent box.
                if (changed)
                    ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Sets the internal value without updating Text, so a box in the
        /// "varies" state keeps showing it.
        /// </summary>
        public void SetValueBehindVaries(double v) => _value = Clamp(v);

        public void Commit()
        {
            if (_updating) return;
            // A placeholder or blank text means nothing was typed; SetVaries shows the placeholder
            // again after GotFocus cleared it.
            if (_varies)
            {
                // Leave the varies state untouched when nothing was typed.
                if (Text == VariesText || string.IsNullOrWhiteSpace(Text))
                {
                    SetVaries();
                    return;
                }
            }

            // If evaluation fails, assigning _value back rewrites Text to the last good value, and
            // no event fires because the value is unchanged.
            if (TryEvaluate(Text, out var v))
                Value = v;
            else if (_varies)
                SetVaries();
            else
                Value = _value; // revert
        }

        private double Clamp(double v)
        {
            // The range is applied before rounding. With MaxValue 100 and 2 places, 123.456
            // becomes 100 and 12.3456 becomes 12.35.
            if (double.IsNaN(v) || double.IsInfinity(v)) return _value;
            v = Math.Max(MinValue, Math.Min(MaxValue, v));
            return Math.Round(v, Math.Max(0, DecimalPlaces));
        }

        /// <summary>
        /// Evaluates +,-,*,/ and parentheses over decimals, independent of the current culture.
        /// </summary>
        public static bool TryEvaluate(string text, out double result)
        {
            result = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Commas become decimal points, so "1,5*2" evaluates to 3; a comma can therefore never
            // act as a thousands separator.
            var cleaned = text.Replace(',', '.').Trim();
            int i = 0;
            try
            {
                var v = ParseExpr(cleaned, ref i);
                SkipWs(cleaned, ref i);
                // Leftover text is rejected; in "3 4" parsing stops after 3, so the whole input
                // fails.
                if (i != cleaned.Length) return false;
                if (double.IsNaN(v) || double.IsInfinity(v)) return false;
                result = v;
                return true;
            }
            catch
            {
                // Format and divide-by-zero exceptions from the parser end up here as a false
                // result.
                return false;
            }
        }

        private static void SkipWs(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        /// <summary>
        /// Handles the lowest precedence level, left to right, so "10-2-3" is (10-2)-3 = 5.
        /// </summary>
        private static double ParseExpr(string s, ref int i)
        {
            double v = ParseTerm(s, ref i);
            while (true)
            {
                SkipWs(s, ref i);
                if (i >= s.Length || (s[i] != '+' && s[i] != '-')) break;
                char op = s[i++];
                double r = ParseTerm(s, ref i);
                v = op == '+' ? v + r : v - r;
            }
            return v;
        }

        /// <summary>
        /// * and / bind tighter than + and -, so "2+3*4" gives 14; a divisor smaller than 1e-15 in
        /// size throws.
        /// </summary>
        private static double ParseTerm(string s, ref int i)
        {
            double v = ParseFactor(s, ref i);
            while (true)
            {
                SkipWs(s, ref i);
                if (i >= s.Length || (s[i] != '*' && s[i] != '/')) break;
                char op = s[i++];
                double r = ParseFactor(s, ref i);
                if (op == '/')
                {
                    if (Math.Abs(r) < 1e-15) throw new DivideByZeroException();
                    v /= r;
                }
                else v *= r;
            }
            return v;
        }

        private static double ParseFactor(string s, ref int i)
        {
            SkipWs(s, ref i);
            if (i >= s.Length) throw new FormatException();
            // Unary signs recurse, so "--2" is 2 and "-(1+2)" is -3.
            if (s[i] == '+') { i++; return ParseFactor(s, ref i); }
            if (s[i] == '-') { i++; return -ParseFactor(s, ref i); }
            if (s[i] == '(')
            {
                i++;
                var v = ParseExpr(s, ref i);
                SkipWs(s, ref i);
                if (i >= s.Length || s[i] != ')') throw new FormatException();
                i++;
                return v;
            }
            // number
            int start = i;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
            // Only digits and dots are scanned, so "1e3" stops at 'e' and TryEvaluate fails;
            // "1.2.3" is scanned whole and double.Parse throws.
            if (i == start) throw new FormatException();
            return double.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
