/*
 * Provides a WinForms control that keeps a 0..1000-position TrackBar and a NumericUpDown showing
 * the same value within a double range set by Configure. Every value is snapped, to the nearest
 * entry of a sorted list of valid values if one is given or else to a whole number of increments
 * from the minimum, and then clamped to the range. The slider maps linearly, logarithmically, or
 * by index over the valid values. The _updating flag makes the control's own writes to either
 * child skip both change handlers. Only a user move of the slider or edit of the number raises
 * ValueChanged; Configure and SetValueSilently do not.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace IMX900_HDR
{
    /// <summary>Synchronized slider, numeric input, and bounds labels for a camera-provided parameter range.</summary>
    public sealed class CameraParameterControl : UserControl
    {
        /// <summary>
        /// Number of slider positions; a position p stands for the fraction p / 1000 of the range.
        /// </summary>
        private const int SliderResolution = 1000;

        private readonly Label _titleLabel;
        private readonly TrackBar _trackBar;
        private readonly NumericUpDown _numeric;
        private readonly Label _minimumLabel;
        private readonly Label _maximumLabel;
        /// <summary>
        /// True while this control writes to its own children, so the child handlers return at once
        /// instead of recursing or raising ValueChanged.
        /// </summary>
        private bool _updating;
        /// <summary>
        /// Set only when requested and minimum &gt; 0 and maximum &gt; minimum, which keeps every
        /// Log10 argument positive.
        /// </summary>
        private bool _logarithmic;
        private double _minimum;
        private double _maximum = 1.0;
        /// <summary>
        /// Zero means no step snapping; Configure stores negative increments as zero.
        /// </summary>
        private double _increment;
        /// <summary>
        /// Sorted private copy. When it has entries it replaces the increment for snapping, and
        /// with two or more it also drives the slider by index.
        /// </summary>
        private double[] _validValues;

        public event EventHandler ValueChanged;

        /// <summary>Builds the title, slider, numeric entry and bound labels with a default 0..1 range.</summary>
        public CameraParameterControl()
        {
            Height = 82;
            MinimumSize = new Size(250, 82);

            // Row 0 holds the title across both columns, row 1 the slider (62%) and number box
            // (38%), and row 2 the min and max labels.
            TableLayoutPanel layout = new TableLayoutPanel
            {
                ColumnCount = 2,
                RowCount = 3,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62.0f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38.0f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 20.0f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36.0f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 20.0f));

            _titleLabel = new Label { AutoSize = true, Anchor = AnchorStyles.Left, Text = "Parameter" };
            layout.Controls.Add(_titleLabel, 0, 0);
            layout.SetColumnSpan(_titleLabel, 2);

            _trackBar = new TrackBar
            {
                Minimum = 0,
                Maximum = SliderResolution,
                TickStyle = TickStyle.None,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 4, 0)
            };
            _trackBar.ValueChanged += TrackBar_ValueChanged;
            layout.Controls.Add(_trackBar, 0, 1);

            _numeric = new NumericUpDown
            {
                DecimalPlaces = 0,
                ThousandsSeparator = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 3, 0, 3)
            };
            _numeric.Minimum = 0;
            _numeric.Maximum = 1;
            _numeric.ValueChanged += Numeric_ValueChanged;
            layout.Controls.Add(_numeric, 1, 1);

            _minimumLabel = new Label
            {
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                ForeColor = Color.DimGray
            };
            _maximumLabel = new Label
            {
                AutoSize = true,
                Anchor = AnchorStyles.Right,
                ForeColor = Color.DimGray
            };
            layout.Controls.Add(_minimumLabel, 0, 2);
            layout.Controls.Add(_maximumLabel, 1, 2);

            Controls.Add(layout);
            // Starts with range 0..1, value 0, no increment, linear mapping and no decimals.
            Configure("Parameter", 0.0, 1.0, 0.0, 0.0, false, 0);
        }

        /// <summary>Current numeric value of the parameter.</summary>
        public double Value => (double)_numeric.Value;
        /// <summary>Current configured minimum value.</summary>
        public double MinimumValue => _minimum;
        /// <summary>Current configured maximum value.</summary>
        public double MaximumValue => _maximum;

        /// <summary>Applies camera range metadata without echoing events back to the controller.</summary>
        public void Configure(string title, double minimum, double maximum, double value, double increment, bool logarithmic, int decimalPlaces, IReadOnlyList<double> validValues = null)
        {
            // Bad input throws before any field changes. A zero-width range (minimum == maximum)
            // is allowed.
            if (double.IsNaN(minimum) || double.IsInfinity(minimum) || double.IsNaN(maximum) || double.IsInfinity(maximum) || maximum < minimum)
            {
                throw new ArgumentOutOfRangeException("maximum", "Invalid camera parameter range.");
            }

            _updating = true;
            try
            {
                _titleLabel.Text = title;
                _minimum = minimum;
                _maximum = maximum;
                _increment = increment > 0.0 ? increment : 0.0;
                _validValues = validValues == null ? null : CopyValidValues(validValues);
                _logarithmic = logarithmic && minimum > 0.0 && maximum > minimum;
                // A keyboard step on the slider must reach the next allowed value, or the snap puts
                // the slider back. When one value step spans between 1 and 2 slider positions, a
                // move of 2 positions is the least that always leaves the current value.
                double positionsPerStep = SliderResolution * (_validValues != null && _validValues.Length > 1
                    ? 1.0 / (_validValues.Length - 1)
                    : _increment > 0.0 && !_logarithmic && maximum > minimum
                        ? Math.Min(1.0, _increment / (maximum - minimum)) : 0.0);
                // Example: range 0..100 with increment 1 gives 10 positions per step, so
                // SmallChange is 10. Four valid values give 333.3, so SmallChange is 333. Exactly
                // 1.0 or less stays at 1.
                _trackBar.SmallChange = positionsPerStep > 1.0 ? Math.Max(2, (int)Math.Round(positionsPerStep)) : 1;
                _trackBar.LargeChange = Math.Max(5, _trackBar.SmallChange);

                // NumericUpDown works in decimal, so doubles beyond decimal's range are clamped
                // rather than cast.
                decimal safeMinimum = ToDecimal(minimum);
                decimal safeMaximum = ToDecimal(maximum);
                // The number box's range is first widened to cover both old and new bounds. This
                // way the new minimum is never set above the old maximum, nor the new maximum
                // below the old minimum, before it narrows to the new bounds.
                decimal tempMinimum = Math.Min(_numeric.Minimum, safeMinimum);
                decimal tempMaximum = Math.Max(_numeric.Maximum, safeMaximum);
                _numeric.Minimum = tempMinimum;
                _numeric.Maximum = tempMaximum;
                _numeric.DecimalPlaces = Math.Max(0, Math.Min(6, decimalPlaces));
                // Arrow step is the camera increment but never finer than the smallest shown
                // digit. For example, 2 decimals with increment 0.001 gives 0.01, and no increment
                // gives 1 when there are 0 decimals.
                _numeric.Increment = _increment > 0.0 ? Math.Max(ToDecimal(_increment), DecimalUnit(_numeric.DecimalPlaces)) : DecimalUnit(_numeric.DecimalPlaces);
                _numeric.Minimum = safeMinimum;
                _numeric.Maximum = safeMaximum;
                SetValueCore(value);
                // The labels get the raw decimalPlaces; FormatValue applies the same 0..6 limit
                // itself.
                _minimumLabel.Text = "Min: " + FormatValue(minimum, decimalPlaces);
                _maximumLabel.Text = "Max: " + FormatValue(maximum, decimalPlaces);
            }
            finally
            {
                _updating = false;
            }
        }

        /// <summary>Updates the visible slider and numeric entry without raising ValueChanged.</summary>
        public void SetValueSilently(double value)
        {
            _updating = true;
            try
            {
                SetValueCore(value);
            }
            finally
            {
                _updating = false;
            }
        }

        private void TrackBar_ValueChanged(object sender, EventArgs e)
        {
            if (_updating)
            {
                return;
            }

            _updating = true;
            try
            {
                // Maps the slider position back to a value by whichever of the three slider
                // mappings applies.
                double fraction = _trackBar.Value / (double)SliderResolution;
                double engineeringValue;
                if (_validValues != null && _validValues.Length > 0)
                {
                    int stepCount = _validValues.Length - 1;
                    // Example: 5 valid values at position 600 give 0.6 * 4 = 2.4, so index 2. A
                    // single valid value always gives index 0.
                    int index = (int)Math.Round(fraction * stepCount);
                    engineeringValue = _validValues[Math.Max(0, Math.Min(stepCount, index))];
                }
                else if (_logarithmic)
                {
                    double logMinimum = Math.Log10(_minimum);
                    double logMaximum = Math.Log10(_maximum);
                    // Example: range 10..10000 at position 500 gives 10^(1 + 3 * 0.5), about
                    // 316.2.
                    engineeringValue = Math.Pow(10.0, logMinimum + (logMaximum - logMinimum) * fraction);
                }
                else
                {
                    engineeringValue = _minimum + (_maximum - _minimum) * fraction;
                }

                // The slider is then moved to the snapped value's position, so a drag lands on the
                // allowed value. The nested TrackBar event this causes returns early through the
                // guard.
                SetValueCore(NormalizeToIncrement(engineeringValue));
            }
            finally
            {
                _updating = false;
            }
            // Raised after the guard is cleared, even when snapping left the value where it was.
            OnValueChanged();
        }

        private void Numeric_ValueChanged(object sender, EventArgs e)
        {
            if (_updating)
            {
                return;
            }

            _updating = true;
            try
            {
                // A typed value is snapped to the allowed values like a slider move.
                SetValueCore((double)_numeric.Value);
            }
            finally
            {
                _updating = false;
            }
            OnValueChanged();
        }

        private void SetValueCore(double value)
        {
            // Snap first and clamp second, because a snapped value can fall outside the range.
            // Example: range 0..10 with increment 3 turns 11 into 12, which then clamps to 10.
            value = Math.Max(_minimum, Math.Min(_maximum, NormalizeToIncrement(value)));
            decimal decimalValue = ToDecimal(value);
            // The NumericUpDown Value setter throws outside Minimum..Maximum, so the decimal is
            // clamped once more to those bounds.
            decimalValue = Math.Max(_numeric.Minimum, Math.Min(_numeric.Maximum, decimalValue));
            _numeric.Value = decimalValue;
            // The slider follows the decimal actually shown, not the double before conversion.
            UpdateTrackBar((double)decimalValue);
        }

        private void UpdateTrackBar(double value)
        {
            double fraction;
            // With a single valid value this falls through to the range mapping below.
            if (_validValues != null && _validValues.Length > 1)
            {
                fraction = FindNearestValueIndex(value) / (double)(_validValues.Length - 1);
            }
            else
            {
                // A zero-width range pins the slider at position 0 instead of dividing by zero.
                if (_maximum <= _minimum)
                {
                    fraction = 0.0;
                }
                else if (_logarithmic)
                {
                    value = Math.Max(_minimum, value);
                    // Example: range 10..10000 with value 316.2 gives (2.5 - 1) / 3 = 0.5, so
                    // position 500.
                    fraction = (Math.Log10(value) - Math.Log10(_minimum)) / (Math.Log10(_maximum) - Math.Log10(_minimum));
                }
                else
                {
                    fraction = (value - _minimum) / (_maximum - _minimum);
                }
            }

            int trackValue = (int)Math.Round(Math.Max(0.0, Math.Min(1.0, fraction)) * SliderResolution);
            // TrackBar.Value throws outside its bounds, so the rounded position is clamped again.
            _trackBar.Value = Math.Max(_trackBar.Minimum, Math.Min(_trackBar.Maximum, trackValue));
        }

        private double NormalizeToIncrement(double value)
        {
            if (_validValues != null && _validValues.Length > 0)
            {
                // Valid values take priority over the increment.
                return _validValues[FindNearestValueIndex(value)];
            }
            if (_increment <= 0.0)
            {
                return value;
            }

            // Steps count from the minimum, not from zero. Example: minimum 5, increment 10 and
            // value 22 give round(1.7) = 2, so 25. Math.Round sends halves to the even count, so
            // 30 gives 2.5, then 2, then 25.
            double steps = Math.Round((value - _minimum) / _increment);
            return _minimum + steps * _increment;
        }

        private void OnValueChanged()
        {
            // The handler is copied to a local so an unsubscribe between the null check and the
            // call cannot leave it null.
            EventHandler handler = ValueChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private static decimal ToDecimal(double value)
        {
            // This constant is decimal.MaxValue as a double. Values at or beyond it return the
            // decimal extremes instead of the cast throwing OverflowException.
            const double decimalMaximum = 79228162514264337593543950335.0;
            if (value >= decimalMaximum)
            {
                return decimal.MaxValue;
            }
            if (value <= -decimalMaximum)
            {
                return decimal.MinValue;
            }
            return (decimal)value;
        }

        /// <summary>
        /// Linear scan with a strict comparison, so ties keep the earlier index, which is the
        /// smaller value in the sorted array. A NaN value matches nothing and yields index 0.
        /// </summary>
        private int FindNearestValueIndex(double value)
        {
            int nearest = 0;
            double nearestDistance = double.MaxValue;
            for (int i = 0; i < _validValues.Length; i++)
            {
                double distance = Math.Abs(_validValues[i] - value);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = i;
                }
            }
            return nearest;
        }

        /// <summary>
        /// The copy is sorted so that index order follows value order for the slider mapping.
        /// Duplicates are kept. An empty list gives an empty array, and snapping then falls back to
        /// the increment.
        /// </summary>
        private static double[] CopyValidValues(IReadOnlyList<double> values)
        {
            double[] copy = new double[values.Count];
            for (int i = 0; i < copy.Length; i++)
            {
                copy[i] = values[i];
            }
            Array.Sort(copy);
            return copy;
        }

        /// <summary>
        /// Returns 10 to the power of minus decimalPlaces, for example 0.001 for 3 places.
        /// </summary>
        private static decimal DecimalUnit(int decimalPlaces)
        {
            decimal unit = 1m;
            for (int i = 0; i < decimalPlaces; i++)
            {
                unit /= 10m;
            }
            return unit;
        }

        private static string FormatValue(double value, int decimalPlaces)
        {
            // Uses the current culture's group separators and at most 6 decimals, the same limit
            // as the number box.
            string format = decimalPlaces <= 0 ? "N0" : "N" + Math.Min(decimalPlaces, 6).ToString();
            return value.ToString(format, CultureInfo.CurrentCulture);
        }
    }
}
