/*
 * A calendar cell that draws its text centred inside its Width and Height and shows three
 * rectangle overlays for hover, selection and today. Setting Text, TextOpacity, Selected or
 * Current refreshes the overlays at once. OnApplyTemplate finds the template parts by name and
 * then draws whatever state was set before. Mouse input toggles the hover overlay and, when
 * selection is allowed, raises Clicked before the cell marks itself selected.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using SWI = System.Windows.Input;

namespace Liquid
{
    public class CalendarElement : LiquidControl
    {
        #region Element Members
        /// <summary>
        /// These names must match the names given to the parts in the control template, or
        /// OnApplyTemplate will not find them.
        /// </summary>
        internal const string ElementHighlightName = "ElementHighlight";
        internal const string ElementSelectedName = "ElementSelected";
        internal const string ElementCurrentName = "ElementCurrent";
        internal const string ElementTextName = "ElementText";

        internal Rectangle ElementHighlight { get; set; }
        internal Rectangle ElementSelected { get; set; }
        internal Rectangle ElementCurrent { get; set; }
        internal TextBlock ElementText { get; set; }
        #endregion

        #region Events
        public event EventHandler Clicked;
        #endregion

        #region Properties
        /// <summary>
        /// Unlike the setters below, these four store the value without redrawing.
        /// </summary>
        public string DayType { get { return _dayType; } set { _dayType = value; } }
        public DateTime Date { get { return _date; } set { _date = value; } }
        public bool EnableHover { get { return _enableHover; } set { _enableHover = value; } }

        // A left click raises Clicked and then selects the element.
        public bool EnableSelect { get { return _enableSelect; } set { _enableSelect = value; } }

        public string Text { get { return _text; } set { _text = value; UpdateVisualState(); } }
        public double TextOpacity { get { return _textOpacity; } set { _textOpacity = value; UpdateVisualState(); } }
        public bool Selected { get { return _selected; } set { _selected = value; UpdateVisualState(); } }

        // Today: shown with an outline.
        public bool Current { get { return _current; } set { _current = value; UpdateVisualState(); } }
        #endregion

        #region Member Variables
        private string _dayType = string.Empty;
        private string _text = string.Empty;
        private double _textOpacity = 1.0;
        private DateTime _date = DateTime.Now;
        private bool _selected = false;
        private bool _current = false;
        private bool _enableHover = false;
        private bool _enableSelect = false;
        /// <summary>
        /// Set only by the mouse handlers, so hover cannot be forced from outside.
        /// </summary>
        private bool _hover = false;
        #endregion

        #region Member Methods
        // Constructor
        public CalendarElement()
        {
            // Hand the mouse on to OnMouseDown, OnMouseEnter and OnMouseLeave.
            EnableBaseEvents = true;
        }
        #endregion

        #region Framework Overrides
        protected override void UpdateVisualState()
        {
            if (ElementRoot != null)
            {
                // Text, centred in the cell.
                ElementText.Text = _text;
                ElementText.Opacity = _textOpacity;
                // Measuring with unlimited space fills DesiredSize with the text's natural size,
                // which the centring below needs.
                ElementText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // For example, Width 40 and a text width 16 give a left offset of (40 - 16) * 0.5
                // = 12.
                ElementText.SetValue(Canvas.LeftProperty, (Width - ElementText.DesiredSize.Width) * 0.5);
                ElementText.SetValue(Canvas.TopProperty, (Height - ElementText.DesiredSize.Height) * 0.5);

                // States
                ElementHighlight.Visibility = (_hover) ? Visibility.Visible : Visibility.Collapsed;
                ElementSelected.Visibility = (_selected) ? Visibility.Visible : Visibility.Collapsed;
                ElementCurrent.Visibility = (_current) ? Visibility.Visible : Visibility.Collapsed;
            }

            // Continue
            base.UpdateVisualState();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // GetTemplateChild returns null for a missing part, and a part with the same name but
            // another type makes the cast throw.
            ElementHighlight = (Rectangle)GetTemplateChild(ElementHighlightName);
            ElementSelected = (Rectangle)GetTemplateChild(ElementSelectedName);
            ElementCurrent = (Rectangle)GetTemplateChild(ElementCurrentName);
            ElementText = (TextBlock)GetTemplateChild(ElementTextName);

            // Show what was set before the template.
            UpdateVisualState();
        }
        #endregion

        #region Events
        protected override void OnMouseDown(object sender, SWI.MouseButtonEventArgs e)
        {
            // When disabled or not selectable, the click is neither raised nor passed to the base
            // handler.
            if (IsEnabled && _enableSelect)
            {
                // Raise first: the listener unselects the last element, which may be this one.
                if (Clicked != null)
                    Clicked(this, EventArgs.Empty);

                base.OnMouseDown(sender, e);

                // The Selected setter redraws, so the selection overlay appears straight away.
                Selected = true;
            }
        }

        protected override void OnMouseEnter(object sender, SWI.MouseEventArgs e)
        {
            base.OnMouseEnter(sender, e);

            // Hover is shown only if both checks pass on entry.
            if (IsEnabled && _enableHover)
            {
                _hover = true;
                UpdateVisualState();
            }
        }

        protected override void OnMouseLeave(object sender, SWI.MouseEventArgs e)
        {
            base.OnMouseLeave(sender, e);

            // Cleared with no check on IsEnabled or EnableHover, so a highlight shown before
            // either was turned off still goes away.
            _hover = false;
            UpdateVisualState();
        }
        #endregion
    }

    /// <summary>
    /// These three subclasses add no members and differ from CalendarElement only in their type.
    /// </summary>
    public class CalendarDay : CalendarElement
    {
    }

    public class CalendarDayName : CalendarElement
    {
    }

    public class CalendarWeekend : CalendarElement
    {
    }
}
