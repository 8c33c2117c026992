using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using SW = System.Windows;
using SWC = System.Windows.Controls;
using SWI = System.Windows.Input;

namespace Liquid
{
    /// <summary>
    /// Custom-drawn radio button. A hidden WPF RadioButton holds the checked state and group, so
    /// WPF's one-per-group rule decides which Radio shows its cross.
    /// </summary>
    public class Radio : LiquidControl
    {
        #region Element Members

        internal const string ElementBackgroundName = "ElementBackground";
        internal const string ElementBackgroundHighlightName = "ElementBackgroundHighlight";
        internal const string ElementCrossName = "ElementCross";
        internal const string ElementTextName = "ElementText";
        internal const string ElementHiddenName = "ElementHidden";

        internal Rectangle ElementBackground { get; set; }
        internal Rectangle ElementBackgroundHighlight { get; set; }
        internal Rectangle ElementCross { get; set; }
        internal TextBlock ElementText { get; set; }
        internal SWC.RadioButton ElementHidden { get; set; }
        #endregion

        #region Events
        // Click Event
        public event EventHandler Clicked;
        #endregion

        #region Properties
        // This takes a tooltip to which it will display whenever the mouse
        // pointer is inside the control.
        public object ToolTip { get { return ToolTipService.GetToolTip(this); } set { ToolTipService.SetToolTip(this, value); } }

        // This sets/gets the Checked property of the control.
        // If the value is false then the control displays an unchecked state.
        // If the value is true the control displays a check in the center of the
        // circle meaning its checked.
        // If the value is null, the control displays no check.
        public Nullable<bool> IsChecked 
        { 
            get 
            { 
                return _checked; 
            } 
            set 
            {
                // Before the template, the value is only stored. OnApplyTemplate later pushes it
                // to the hidden button.
                _checked = value;

                // Update Check Box.
                if (ElementRoot != null)
                    ElementHidden.IsChecked = _checked;

                // Call to update control's visual state.
                UpdateVisualState(); 
            } 
        }


        // This sets/gets the group name of the control which allows for
        // grouping of controls to use together only allowing once to
        // be selected at any one time.
        public string GroupName
        {
            get
            {
                return _group;
            }
            set
            {
                // As with IsChecked, this reaches the hidden button only once the template exists,
                // or later in OnApplyTemplate.
                _group = value;

                if (ElementRoot != null)
                    ElementHidden.GroupName = _group;
            }
        }

        // This sets/gets the label of the control.
        public string Label 
        { 
            get 
            { 
                return _text; 
            } 
            set 
            {
                // Null is stored as empty, so _text.Length below is always safe.
                _text = value ?? string.Empty;
                
                // Call to update control's visual state.
                UpdateVisualState(); 
            }
        }
        #endregion

        #region Member Variables
        private string _group = string.Empty;
        private string _text = string.Empty;
        private Nullable<bool> _checked = false;
        #endregion

        #region Member Methods
        // Constructor
        public Radio()
        {
            // Allow base class to dispatch mouse events.
            EnableBaseEvents = true;
            
            // Setup members to allow tab control access.
            Focusable = true;
            IsTabStop = true;
            TabNavigation = SWI.KeyboardNavigationMode.Once;
        }

        //
        // This function is used to toggle the highlight state.  This does require
        // the EnableBaseEvents member to be set to true on start up.
        public void SetHilight(bool highlight)
        {
            // While disabled, highlight requests are ignored and the current look stays.
            if (IsEnabled)
            {
                // Toggle background on
                if (ElementBackground != null)
                    ElementBackground.Visibility = (highlight) ? SW.Visibility.Collapsed : Visibility.Visible;

                // Toggle highlight background
                if (ElementBackgroundHighlight != null)
                    ElementBackgroundHighlight.Visibility = (highlight) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        #endregion

        #region Framework Overrides
        //
        // Set Visual State of the control.
        protected override void UpdateVisualState()
        {
            // Update
            if (ElementRoot != null)
            {
                // Radio Box Position
                double rbLeft = 0;
                // The label starts 18 px from the left, beside the 13 px box.
                double rbAdjust = 18;

                // Control Define
                double cWidth;
                double cHeight;
                double textTop = 0;
                double rbTop = 0;

                // Element Text Content
                ElementText.Text = _text;
                // Measuring with unbounded space gives the text's natural size. The control then
                // sizes itself to fit.
                ElementText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                ElementText.Arrange(new Rect(ElementText.DesiredSize));

                // Width of control.
                cWidth = ElementText.ActualWidth + rbAdjust;
                cHeight = ElementText.ActualHeight;

                // Control Height Position
                if (ElementText.ActualHeight > 13)
                    rbTop = (ElementText.ActualHeight - 13) * 0.5;
                else
                    textTop = (13 - ElementText.ActualHeight) * 0.5;

                // Hard code radio box height to 13
                if (cHeight < 13)
                    cHeight = 13;

                // Set positions.
                ElementBackground.SetValue(Canvas.LeftProperty, rbLeft);
                ElementBackground.SetValue(Canvas.TopProperty, rbTop);
                ElementBackgroundHighlight.SetValue(Canvas.LeftProperty, rbLeft);
                ElementBackgroundHighlight.SetValue(Canvas.TopProperty, rbTop);
                // The cross sits 2 px inside the box.
                ElementCross.SetValue(Canvas.LeftProperty, rbLeft + 2);
                ElementCross.SetValue(Canvas.TopProperty, rbTop + 2);       
                ElementText.SetValue(Canvas.LeftProperty, rbAdjust);
                ElementText.SetValue(Canvas.TopProperty, textTop);

                // Show label only when there is text.
                ElementText.Visibility = (_text.Length > 0) ? Visibility.Visible : Visibility.Collapsed;

                // Show cross when checked.
                ElementCross.Visibility = (ElementHidden.IsChecked == true) ? Visibility.Visible : Visibility.Collapsed;
                              
                // Size
                Width = cWidth;
                Height = cHeight;
            }

            // Continue
            base.UpdateVisualState();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            ElementBackground = (Rectangle)GetTemplateChild(ElementBackgroundName);
            ElementBackgroundHighlight = (Rectangle)GetTemplateChild(ElementBackgroundHighlightName);
            ElementCross = (Rectangle)GetTemplateChild(ElementCrossName);
            ElementText = (TextBlock)GetTemplateChild(ElementTextName);
            ElementHidden = (SWC.RadioButton)GetTemplateChild(ElementHiddenName);

            // Events.
            ElementHidden.Checked += new RoutedEventHandler(Hidden_CheckChanged);
            ElementHidden.Unchecked += new RoutedEventHandler(Hidden_CheckChanged);

            // Set Radio Group
            ElementHidden.GroupName = _group;
            // This can raise Checked, whose handler calls UpdateVisualState. So every part must be
            // fetched before this line.
            ElementHidden.IsChecked = _checked;

            // Update Visual State
            this.UpdateVisualState();
        }
        #endregion

        #region Events
        private void Hidden_CheckChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            _checked = ElementHidden.IsChecked;
            UpdateVisualState();
        }
        
        // Mouse down Event
        protected override void OnMouseDown(object sender, SWI.MouseButtonEventArgs e)
        {
            // A click only ever checks, never unchecks. Clicked is raised even when the radio was
            // already checked.
            if (IsEnabled)
            {
                // Call Base Class.
                base.OnMouseDown(sender, e);

                // Check Item
                IsChecked = true;

                // Raise Click Event
                RaiseClicked(this, System.EventArgs.Empty);
            }
        }

        // Mouse leave Event
        protected override void OnMouseLeave(object sender, SWI.MouseEventArgs e)
        {
            base.OnMouseLeave(sender, e);
            SetHilight(false);
        }

        // Mouse enter Event
        protected override void OnMouseEnter(object sender, SWI.MouseEventArgs e)
        {
            SetHilight(true);
        }

        // Key down Event
        protected override void OnKeyDown(object sender, SWI.KeyEventArgs e)
        {
            if (IsFocused)
            {
                // Enter builds a left-button mouse-down so the keyboard takes the same path as a
                // click.
                if (e.Key == SWI.Key.Enter)
                    OnMouseDown(this, new SWI.MouseButtonEventArgs(SWI.Mouse.PrimaryDevice, 0, SWI.MouseButton.Left));
            }
        }

        // Control Click Event
        protected virtual void RaiseClicked(object sender, EventArgs args)
        {
            if ((Clicked != null))
                Clicked(sender, args);
        }
        #endregion
    }
}
