/*
 * Shows a Monday-first month grid of six rows by seven columns. OnApplyTemplate looks up the
 * template parts and wires the four navigation buttons. BuildDays then creates a header row of day
 * names and 42 date cells, storing the date cells in _dayObjects under "r" plus row plus column,
 * and Update fills in their dates. Update depends on those dictionary entries, so BuildDays must
 * run first. The Selected setter and the navigation handlers change _current and redraw, while
 * clicking a cell stores its date in _selected and raises Clicked.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using SW = System.Windows;
using SWI = System.Windows.Input;

namespace Liquid
{
    public class Calendar : LiquidControl {

        #region Element Members
        /// <summary>
        /// Template part names that OnApplyTemplate passes to GetTemplateChild.
        /// </summary>
        internal const string ElementBackgroundName = "ElementBackground";
        internal const string ElementTopName = "ElementTop";
        internal const string ElementPrevMonthName = "ElementPrevMonth";
        internal const string ElementPrevYearName = "ElementPrevYear";
        internal const string ElementNextMonthName = "ElementNextMonth";
        internal const string ElementNextYearName = "ElementNextYear";
        internal const string ElementDaysName = "ElementDays";

        /// <summary>
        /// Each part is assigned in OnApplyTemplate by casting the template child, so it is null
        /// before the template is applied.
        /// </summary>
        internal Rectangle ElementBackground { get; set; }
        internal CalendarElement ElementTop { get; set; }
        internal Button ElementPrevMonth { get; set; }
        internal Button ElementPrevYear { get; set; }
        internal Button ElementNextMonth { get; set; }
        internal Button ElementNextYear { get; set; }
        internal Canvas ElementDays { get; set; }
        #endregion

        #region Events
        /// <summary>
        /// Raised from DayClick after a cell is clicked while the control is enabled; the sender is
        /// the calendar itself, and the chosen date is read from Selected.
        /// </summary>
        public event EventHandler Clicked;
        #endregion

        #region Member Variables
        /// <summary>
        /// Only the year and month of _current are used, to pick the month that is displayed;
        /// _selected is matched by day, month and year, so its time of day is ignored.
        /// </summary>
        private DateTime _current = DateTime.Now;
        private DateTime _selected = DateTime.Now;
        /// <summary>
        /// Header labels are read only by BuildDays, so changing them after the template is applied
        /// does not relabel the header.
        /// </summary>
        private string _mon = "Mon";
        private string _tue = "Tue";
        private string _wed = "Wed";
        private string _thu = "Thu";
        private string _fri = "Fri";
        private string _sat = "Sat";
        private string _sun = "Sun";

        /// <summary>
        /// Holds the 42 date cells keyed "r00" to "r56"; BuildDays fills it and Update reads it.
        /// </summary>
        private Dictionary<string, CalendarElement> _dayObjects = new Dictionary<string, CalendarElement>();
        /// <summary>
        /// The last cell marked as selected, whose Selected flag DayClick clears before replacing
        /// it.
        /// </summary>
        private CalendarElement _selectedElement;
        #endregion

        #region Properties
        // Day names.
        public string Monday { get { return _mon; } set { _mon = value; } }
        public string Tuesday { get { return _tue; } set { _tue = value; } }
        public string Wednesday { get { return _wed; } set { _wed = value; } }
        public string Thursday { get { return _thu; } set { _thu = value; } }
        public string Friday { get { return _fri; } set { _fri = value; } }
        public string Saturday { get { return _sat; } set { _sat = value; } }
        public string Sunday { get { return _sun; } set { _sun = value; } }

        // The selected date.
        public DateTime Selected
        {
            get 
            { 
                return _selected; 
            }
            set 
            { 
                // Both fields are set, so assigning Selected also moves the display to that date's
                // month.
                _selected = value;
                _current = value;
                Update(); 
            }
        }
        #endregion

        #region Member Methods
        // Constructor
        public Calendar()
        {
            // Set up control.
            this.Focusable = true;
            this.IsTabStop = true;
            this.TabNavigation = SWI.KeyboardNavigationMode.Once;
            // 154 is seven cells 22 wide.
            this.Width = 154;
            this.Height = 151;
        }

        /// <summary>
        /// Lays out cells on the ElementDays canvas, each 22 wide and 18 tall.
        /// </summary>
        private void BuildDays()
        {
            Point location = new Point();
            int x_limit = 7;
            int y_limit = 6;

            int y = 0;
            int x = 0;
            
            // Header Element
            ElementTop.DayType = "Date";

            // Header Row (Days)
            ElementDays.Children.Add(CreateDay(new Point(0 * 22, 0), "mon", "DayName", _mon, "Monday"));
            // The header sits at Y 0, with one column every 22 units.
            ElementDays.Children.Add(CreateDay(new Point(1 * 22, 0), "tue", "DayName", _tue, "Tuesday"));
            ElementDays.Children.Add(CreateDay(new Point(2 * 22, 0), "wed", "DayName", _wed, "Wednesday"));
            ElementDays.Children.Add(CreateDay(new Point(3 * 22, 0), "thu", "DayName", _thu, "Thursday"));
            ElementDays.Children.Add(CreateDay(new Point(4 * 22, 0), "fri", "DayName", _fri, "Friday"));
            ElementDays.Children.Add(CreateDay(new Point(5 * 22, 0), "sat", "DayName", _sat, "Saturday"));
            ElementDays.Children.Add(CreateDay(new Point(6 * 22, 0), "sun", "DayName", _sun, "Sunday"));
            
            // Child Items.
            for (y = 0; y < y_limit; y++)
            {
                // Columns 5 and 6 are Saturday and Sunday in Monday-first order, so they become
                // Weekend cells.
                for (x = 0; x < x_limit; x++)
                {
                    location.X = x * 22;
                    // Rows are shifted down 18 to sit below the header; for example, row 2 column
                    // 3 lands at (66, 54).
                    location.Y = (y * 18) + 18;

                    // Row and column are each a single digit, so names such as "r23" are unique.
                    string name = "r" + y.ToString() + x.ToString();

                    // Create Child Element.
                    CalendarElement child = CreateDay(location, name, (x < 5) ? "Day" : "Weekend", "", "");

                    // Save Element.
                    ElementDays.Children.Add(child);
                    _dayObjects[name] = child;
                }
            }
        }
                        
        // This helper function creates the events and the visual layout
        // of the calendar elements.
        private CalendarElement CreateDay(Point position, string name, string type, string label, string tooltip)
        {
            // Picks the cell subclass from the type string; any unrecognised type becomes a
            // CalendarDay.
            CalendarElement child;

            switch (type)
            {
                case "DayName": child = new CalendarDayName(); break;
                case "Weekend": child = new CalendarWeekend(); break;
                default: child = new CalendarDay(); break;
            }

            // Set cell attributes.
            child.SetValue(FrameworkElement.NameProperty, name);
            child.DayType = type;
            child.SetValue(Canvas.LeftProperty, position.X);
            child.SetValue(Canvas.TopProperty, position.Y);
            // Date cells are created with an empty label, and Update writes their day numbers
            // later.
            child.Text = label;
            child.Width = 22;
            child.Height = 18;

            // Events.
            child.Clicked += new EventHandler(DayClick);
            child.EnableHover = (type != "DayName");
            child.EnableSelect = child.EnableHover;

            // Return
            return child;
        }

        // This function updates the visual setting of each element.
        private void Update()
        {
            // Fills all 42 cells starting from the Monday on or before the first of _current's
            // month, so leading and trailing days of the neighbouring months fill the gaps.
            CalendarElement child;

            DateTime date = new DateTime(_current.Year, _current.Month, 1);
            // DayOfWeek.ToString gives the English name, for example "Wednesday", which
            // GetDayOfWeek maps to 2.
            int dayOfWeek = GetDayOfWeek(date.DayOfWeek.ToString());
            
            // When the 1st is a Wednesday, the grid starts two days earlier, so row 0 column 2
            // shows 1; when the month starts on a Monday, the offset is 0.
            date = date.AddDays(-dayOfWeek);

            // Update
            if ((ElementRoot != null))
            {
                // The header text is formatted with the current culture.
                ElementTop.Text = _current.ToString("MMM yyyy");

                // Child Items
                for (int y = 0; y < 6; y++)
                {
                    // The selected and today flags compare only day, month and year.
                    // _selectedElement is reassigned only when a visible cell matches _selected,
                    // so otherwise it keeps its earlier reference. Cells outside the displayed
                    // month are drawn at 0.6 opacity.
                    for (int x = 0; x < 7; x++)
                    {
                        // Child element
                        child = _dayObjects["r" + y.ToString() + x.ToString()];

                        // Set textual information.
                        child.Text = date.Day.ToString();

                        // Date
                        child.Date = date;

                        // Fade out if not current month.
                        if (date.Month != _current.Month)
                            child.TextOpacity = 0.6;
                        else
                            child.TextOpacity = 1.0;

                        // Selected?
                        child.Selected = (date.Day == _selected.Day && date.Month == _selected.Month && date.Year == _selected.Year);

                        // Today?
                        child.Current = (date.Day == DateTime.Now.Day && date.Month == DateTime.Now.Month && date.Year == DateTime.Now.Year);

                        // Set member if selected.
                        if (child.Selected)
                            _selectedElement = child;

                        // New Date
                        date = date.AddDays(1);
                    }
                }
            }
        }

        // This function gets the index number of a day starting with monday
        // being 0 all the way up to Sunday being 6.
        private int GetDayOfWeek(string day)
        {
            // Only the first three letters are compared, in lower case. Any string not matching
            // Monday to Saturday returns 6, and a string shorter than three characters makes
            // Substring throw.
            switch (day.Substring(0, 3).ToLower())
            {
                case "mon": return 0;
                case "tue": return 1;
                case "wed": return 2;
                case "thu": return 3;
                case "fri": return 4;
                case "sat": return 5;
                default: return 6;
            }
        }
        #endregion

        #region Framework Overrides
        protected override void UpdateVisualState()
        {
            // Continue
            base.UpdateVisualState();
        }

        /// <summary>
        /// Template parts are fetched before their Click events are wired. A missing part makes the
        /// event wiring throw, and a part of the wrong type makes its cast throw. The cells are
        /// built before Update so that its dictionary lookups succeed.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Get Element
            ElementBackground = (Rectangle)GetTemplateChild(ElementBackgroundName);
            ElementTop = (CalendarElement)GetTemplateChild(ElementTopName);
            ElementPrevMonth = (Button)GetTemplateChild(ElementPrevMonthName);
            ElementPrevYear = (Button)GetTemplateChild(ElementPrevYearName);
            ElementNextMonth = (Button)GetTemplateChild(ElementNextMonthName);
            ElementNextYear = (Button)GetTemplateChild(ElementNextYearName);
            ElementDays = (Canvas)GetTemplateChild(ElementDaysName);

            // Events
            ElementPrevMonth.Click += new RoutedEventHandler(PrevMonth_Clicked);
            ElementPrevYear.Click += new RoutedEventHandler(PrevYear_Clicked);
            ElementNextMonth.Click += new RoutedEventHandler(NextMonth_Clicked);
            ElementNextYear.Click += new RoutedEventHandler(NextYear_Clicked);
            
            // Update Visual State
            UpdateVisualState();

            // Build children.
            BuildDays();

            // Update
            Update();
        }
        #endregion

        #region Events
        /// <summary>
        /// The sender is cast to CalendarElement. _current is left unchanged and Update is not
        /// called, so clicking a faded cell from a neighbouring month selects its date without
        /// changing the month that is shown.
        /// </summary>
        public void DayClick(object sender, EventArgs args)
        {
            if (IsEnabled)
            {
                // Unselect last element
                if (_selectedElement != null)
                    _selectedElement.Selected = false;

                // Get reference to sender.
                _selectedElement = (CalendarElement)sender;

                // Get selected date.
                _selected = _selectedElement.Date;

                // Raise Event
                RaiseClicked(this, new EventArgs());

                // Returns keyboard focus to the calendar after the click.
                this.Focus();
            }
        }

        /// <summary>
        /// AddMonths clamps the day to the target month's length, for example 31 March becomes 28
        /// or 29 February; only the year and month matter to Update.
        /// </summary>
        private void PrevMonth_Clicked(object sender, RoutedEventArgs e)
        {
            if (IsEnabled)
            {
                _current = _current.AddMonths(-1);
                Update();
                this.Focus();
            }
        }
        /// <summary>
        /// AddYears moves 29 February to 28 February in a non-leap year.
        /// </summary>
        private void PrevYear_Clicked(object sender, RoutedEventArgs e)
        {
            if (IsEnabled)
            {
                _current = _current.AddYears(-1);        
                Update();
                this.Focus();
            }
        }
        /// <summary>
        /// Moves forward one month and redraws, under the same clamping rule as PrevMonth_Clicked.
        /// </summary>
        private void NextMonth_Clicked(object sender, RoutedEventArgs e)
        {
            if (IsEnabled)
            {
                _current=_current.AddMonths(1);
                Update();
                this.Focus();
            }
        }
        /// <summary>
        /// Moves forward one year and redraws.
        /// </summary>
        private void NextYear_Clicked(object sender, RoutedEventArgs e)
        {
            if (IsEnabled)
            {
                _current = _current.AddYears(1); 
                Update();
                this.Focus();
            }
        }
        #endregion

        #region Raise
        /// <summary>
        /// Raises Clicked only when a handler is attached.
        /// </summary>
        protected virtual void RaiseClicked(object sender, EventArgs args)
        {
            if ((Clicked != null))
                Clicked(sender, args);
        }
        #endregion
    }
}
