/*
 * Drives CameraParameterControl through its child TrackBar and NumericUpDown and checks step
 * snapping, logarithmic slider mapping, sorted sets of valid values, bound checks and when
 * ValueChanged fires. Child reaches the control's inner controls, and PressRight imitates a key
 * press on the slider. The slider values asserted here run from 0 to 1000.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using IMX900_HDR;
using Xunit;

namespace Tests
{
    public class CameraParameterControlTests
    {
        /// <summary>
        /// Looks only inside the first child container and expects exactly one control of type T
        /// there; Single throws on zero or several.
        /// </summary>
        internal static T Child<T>(Control control) where T : Control
        {
            return control.Controls[0].Controls.OfType<T>().Single();
        }

        private static void PressRight(CameraParameterControl control)
        {
            // OnKeyDown is protected, so reflection is the way to feed the slider a Right key.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Child<TrackBar>(control), new object[] { new KeyEventArgs(Keys.Right) });
        }

        [Fact]
        public void ValuesSnapToTheStepGridBeforeTheyAreClamped()
        {
            using (var control = new CameraParameterControl())
            {
                control.Configure("t", 0.0, 10.0, 11.0, 4.0, false, 0);
                // With a step of 4, 11 rounds up to 12 and is clamped to 10. Later, 10 lies
                // halfway between 8 and 12, and the tie goes down to 8.
                Assert.Equal(10.0, control.Value);
                control.SetValueSilently(10.0);
                Assert.Equal(8.0, control.Value);
                control.SetValueSilently(5.0);
                Assert.Equal(4.0, control.Value);
                PressRight(control);
                Assert.Equal(8.0, control.Value);
            }
        }

        [Fact]
        public void LogarithmicScaleMapsTheSliderMiddleToTheGeometricMean()
        {
            using (var control = new CameraParameterControl())
            {
                control.Configure("t", 10.0, 1000.0, 10.0, 0.0, true, 2);
                Child<TrackBar>(control).Value = 500;
                // Halfway along the slider gives sqrt(10 × 1000) = 100, not the arithmetic
                // midpoint of 505.
                Assert.Equal(100.0, control.Value, 6);
                control.SetValueSilently(1000.0);
                Assert.Equal(1000, Child<TrackBar>(control).Value);
            }
        }

        [Fact]
        public void ValidValueSetsAreSortedAndTakeTheNearestLowerValueOnTies()
        {
            using (var control = new CameraParameterControl())
            {
                control.Configure("t", 1.0, 5.0, 1.0, 0.0, false, 1, new[] { 5.0, 1.0, 3.0 });
                // 2.1 is 0.9 from 3 and 1.1 from 1, so it moves to 3. 2.0 is equally far from
                // both, and the lower value 1 wins.
                control.SetValueSilently(2.1);
                Assert.Equal(3.0, control.Value);
                control.SetValueSilently(2.0);
                Assert.Equal(1.0, control.Value);
                Child<TrackBar>(control).Value = 1000;
                Assert.Equal(5.0, control.Value);
                Child<NumericUpDown>(control).Value = 2.2m;
                Assert.Equal(3.0, control.Value);
                // 3 is the middle entry of the sorted set {1, 3, 5}, so the slider sits at 500 of
                // 1000.
                Assert.Equal(500, Child<TrackBar>(control).Value);
                PressRight(control);
                // One slider step moves to the next valid value, from 3 to 5.
                Assert.Equal(5.0, control.Value);
            }
        }

        [Fact]
        public void EqualBoundsPinTheSliderAndInvalidBoundsAreRefused()
        {
            using (var control = new CameraParameterControl())
            {
                control.Configure("t", 7.0, 7.0, 9.0, 0.0, true, 0);
                Assert.Equal(7.0, control.Value);
                // With equal bounds, the value 9 is clamped to 7 and the slider stays at 0.
                Assert.Equal(0, Child<TrackBar>(control).Value);
                // A lower bound above the upper bound is refused, and so is a NaN bound.
                Assert.Throws<ArgumentOutOfRangeException>(() => control.Configure("t", 2.0, 1.0, 1.0, 0.0, false, 0));
                Assert.Throws<ArgumentOutOfRangeException>(() => control.Configure("t", double.NaN, 1.0, 1.0, 0.0, false, 0));
            }
        }

        [Fact]
        public void OnlyUserChangesRaiseValueChanged()
        {
            using (var control = new CameraParameterControl())
            {
                int raised = 0;
                control.ValueChanged += (s, e) => ++raised;
                control.Configure("t", 0.0, 100.0, 10.0, 1.0, false, 0);
                control.SetValueSilently(50.0);
                // Values set in code do not raise the event.
                Assert.Equal(0, raised);
                Child<NumericUpDown>(control).Value = 60;
                Assert.Equal(1, raised);
                // 60 of a 0–100 range gives slider position 600.
                Assert.Equal(600, Child<TrackBar>(control).Value);
            }
        }
    }
}
