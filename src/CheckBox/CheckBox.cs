/*
 * Implements a check box that stores a three-state checked value and a label, and lays out its
 * template parts itself on a canvas. OnApplyTemplate looks up the four named parts, then
 * UpdateVisualState positions them and sizes the control to fit the measured label. Setting
 * IsChecked or Label reruns that layout, but nothing is laid out until ElementRoot exists, so
 * values set earlier take effect once the template is applied. Mouse enter and leave swap the
 * normal and highlighted backgrounds. A mouse press, or Enter while focused, toggles the value and
 * raises Click.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Liquid
{
    /// <summary>
    /// A check box.
    /// </summary>
    public class CheckBox : LiquidControl
    {
        /// <summary>
        /// These names are passed to GetTemplateChild in OnApplyTemplate, so the control template
        /// must declare parts with exactly these names.
        /// </summary>
        internal const string ElementBackgroundName             = "ElementBackground";
        internal const string ElementBackgroundHighlightName    = "ElementBackgroundHighlight";
        internal const string ElementCrossName                  = "ElementCross";
        internal const string ElementTextName                   = "ElementText";

        /// <summary>
        /// Null until OnApplyTemplate runs. Once ElementRoot is set, UpdateVisualState uses all
        /// four without null checks, so the template is expected to supply each of them.
        /// </summary>
        internal System.Windows.Shapes.Rectangle        ElementBackground           { get; set; }
        internal System.Windows.Shapes.Rectangle        ElementBackgroundHighlight  { get; set; }
        internal System.Windows.Controls.TextBlock      ElementCross                { get; set; }
        internal System.Windows.Controls.TextBlock      ElementText                 { get; set; }
        
        private string                  _text = string.Empty;
        /// <summary>
        /// Nullable so the box can be undetermined. Only true shows the cross; false and null both
        /// hide it.
        /// </summary>
        private bool?                   _checked = false;

        /// <summary>
        /// The tooltip.
        /// </summary>
        public object ToolTip
        {
            get
            {
                return ToolTipService.GetToolTip(this);
            }
            set
            {
                ToolTipService.SetToolTip(this, value);
            }
        }

        /// <summary>
        /// Whether the <see cref="Liquid.CheckBox"/> is checked, unchecked or undetermined.
        /// </summary>
        public bool? IsChecked
        {
            get
            {
                return _checked;
            }
            set
            {
                // There is no equality check, so every assignment reruns layout, even when the
                // value is unchanged.
                _checked = value;
                UpdateVisualState();
            }
        }
        
        /// <summary>
        /// The text displayed next to the <see cref="Liquid.CheckBox"/>.
        /// </summary>
        public string Label
        {
            get
            {
                return _text;
            }
            set
            {
                // Null is stored as an empty string, so the Length tests in UpdateVisualState
                // never see null.
                _text = value ?? string.Empty;
                UpdateVisualState();
            }
        }

        public CheckBox()
        {
            this.EnableBaseEvents = true;
            // Goes through the setter rather than the field, so the visual update runs. Before the
            // template is applied, that update only reaches the base class.
            IsChecked = false;
        }

        public event RoutedEventHandler Click;

        /// <summary>
        /// Does nothing while the control is disabled, so whichever background was showing stays
        /// visible. Each part is null-checked, so this is harmless before the template is applied.
        /// </summary>
        public void SetHilight(bool highlight)
        {
            if (IsEnabled)
            {
                if (ElementBackground != null)
                {
                    ElementBackground.Visibility = highlight ? Visibility.Collapsed : Visibility.Visible;
                }

                if (ElementBackgroundHighlight != null)
                {
                    ElementBackgroundHighlight.Visibility = highlight ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        protected override void UpdateVisualState()
        {
            if (ElementRoot != null)
            {
                double x = 0;
                // 18 is the horizontal space reserved for the box before the label starts. The box
                // itself is treated as 13 units high throughout the layout below.
                double checkBoxSize = 18;
                double newWidth = 0;
                double newHeight = 0;
                double top = 0;
                double textTop = 0;

                if (_text.Length > 0)
                {
                    ElementText.Text = _text;
                    // Measuring with unbounded space gives the label's natural size, and Arrange
                    // makes ActualWidth and ActualHeight reflect it. Example: a 60×16 label gives
                    // a width of 78 and a height of 16. The box is then shifted down by (16−13)/2
                    // = 1.5 so it is centred beside the text.
                    ElementText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    ElementText.Arrange(new Rect(ElementText.DesiredSize));
                    newWidth = ElementText.ActualWidth + checkBoxSize;
                    newHeight = ElementText.ActualHeight;

                    if (ElementText.ActualHeight > 13)
                    {
                        top = (ElementText.ActualHeight - 13) * 0.5;
                    }
                    else
                    {
                        // With a label shorter than the box (for example 10 high), the text is
                        // moved down by (13−10)/2 = 1.5 instead, and the height below is raised to
                        // 13.
                        textTop = (13 - ElementText.ActualHeight) * 0.5;
                    }

                    if (newHeight < 13)
                        newHeight = 13;
                }
                else
                {
                    // With no label, the control shrinks to just the 13×13 box.
                    newWidth = 13;
                    newHeight = 13;
                }

                ElementBackground.SetValue(Canvas.LeftProperty, x);
                ElementBackground.SetValue(Canvas.TopProperty, top);

                ElementBackgroundHighlight.SetValue(Canvas.LeftProperty, x);
                ElementBackgroundHighlight.SetValue(Canvas.TopProperty, top);

                // The cross glyph is inset 3 units right and 1 down so it sits inside the box
                // rectangle.
                ElementCross.SetValue(Canvas.LeftProperty, x + 3);
                ElementCross.SetValue(Canvas.TopProperty, top + 1);

                ElementText.SetValue(Canvas.LeftProperty, checkBoxSize);
                ElementText.SetValue(Canvas.TopProperty, textTop);
                ElementText.Visibility = _text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

                ElementCross.Visibility = (_checked == true) ? Visibility.Visible : Visibility.Collapsed;

                Cursor = IsEnabled ? Cursors.Hand : Cursors.Arrow;

                Width = newWidth;
                Height = newHeight;
            }

            // The base update runs whether or not the template parts exist.
            base.UpdateVisualState();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // A part that is missing gives null. A part of a different type makes the cast throw
            // InvalidCastException.
            ElementBackground = (Rectangle)GetTemplateChild(ElementBackgroundName);
            ElementBackgroundHighlight = (Rectangle)GetTemplateChild(ElementBackgroundHighlightName);
            ElementCross = (TextBlock)GetTemplateChild(ElementCrossName);
            ElementText = (TextBlock)GetTemplateChild(ElementTextName);

            UpdateVisualState();
        }

        protected override void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (IsEnabled)
            {
                base.OnMouseDown(sender, e);

                // Reads as IsChecked = !(IsChecked == true): true becomes false, while false and
                // null both become true. An undetermined box is therefore checked by a click.
                IsChecked =! (IsChecked == true);

                // Click is raised after the value has changed, with null event arguments.
                RaiseClicked(this, null);
            }
        }

        protected override void OnMouseLeave(object sender, MouseEventArgs e)
        {
            base.OnMouseLeave(sender, e);
            SetHilight(false);
        }

        protected override void OnMouseEnter(object sender, MouseEventArgs e)
        {
            SetHilight(true);
        }

        protected override void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (IsFocused)
            {
                if (e.Key == Key.Enter)
                {
                    // Enter is turned into a synthetic left-button press, so it reuses the same
                    // enabled check, toggle and Click path as a mouse press.
                    OnMouseDown(this, new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left));
                }
            }
        }

        /// <summary>
        /// Virtual so derived controls can change how Click is raised.
        /// </summary>
        protected virtual void RaiseClicked(object sender, RoutedEventArgs args)
        {
            if (Click != null)
            {
                Click(sender, args);
            }
        }
    }
}
