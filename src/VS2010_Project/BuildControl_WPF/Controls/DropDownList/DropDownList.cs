/*
 * Provides a drop-down selector in which a top ListItem shows the current choice and a button
 * opens a ListBox below it. Items added before the template is applied wait in _pending and are
 * moved into the list box in OnApplyTemplate, after which Items returns the list box's collection.
 * The selection is held as both _selectedIndex and _selectedItem; the setters and SetSelected keep
 * these two in step, and UpdateVisualState copies the chosen item's text and image into the top
 * element. Picking an item with the mouse selects it by key, collapses the list and raises
 * ItemSelected, while the Enter key selects and collapses without raising that event.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SW = System.Windows;
using SWI = System.Windows.Input;

namespace Liquid
{
    public class DropDownList : DataboundLiquidControl
    {
        #region Element Members
        /// <summary>
        /// Template part names that OnApplyTemplate looks up.
        /// </summary>
        internal const string ElementSelectedName = "ElementSelected";
        internal const string ElementRightName = "ElementRight";
        internal const string ElementListBoxName = "ElementListBox";

        /// <summary>
        /// The top element that shows the selection; its Clicked event toggles the list.
        /// </summary>
        internal ListItem ElementSelected { get; set; }
        internal Button ElementRight { get; set; }
        internal ListBox ElementListBox { get; set; }
        #endregion

        #region Events
        /// <summary>
        /// Raised on every assignment to Expanded, including collapsing and assigning the value it
        /// already has.
        /// </summary>
        public event EventHandler DropDownClicked;
        /// <summary>
        /// Raised only from Child_Clicked, with this control as the sender.
        /// </summary>
        public event EventHandler ItemSelected;
        #endregion
        
        #region Member Variables
        private bool _expanded;
        /// <summary>
        /// Holds items added before the template exists; OnApplyTemplate empties it after copying
        /// the items into the list box.
        /// </summary>
        private ObservableCollection<ListItem> _pending = new ObservableCollection<ListItem>();
        /// <summary>
        /// -1 means nothing is selected, and UpdateVisualState then shows DefaultText.
        /// </summary>
        private int _selectedIndex = -1;
        /// <summary>
        /// The field names are handed to the list box in DataBind.
        /// </summary>
        private string _dataTextField = string.Empty;
        private string _dataKeyField = string.Empty;
        private string _defaultText = string.Empty;
        private ListItem _selectedItem;
        #endregion

        #region Properties
        // This takes a tooltip to which it will display whenever the mouse
        // pointer is inside the control.
        public object ToolTip { get { return ToolTipService.GetToolTip(this); } set { ToolTipService.SetToolTip(this, value); } }

        public string DataTextField { get { return _dataTextField; } set { _dataTextField = value; } }
        public string DataKeyField { get { return _dataKeyField; } set { _dataKeyField = value; } }
        public bool Expanded 
        {
            get
            {
                return _expanded;
            }
            set
            {
                _expanded = value;
                 // The event fires before the list box is shown or hidden.
                 RaiseDropDownClicked(this, EventArgs.Empty);

                // Display ListBox
                if (ElementListBox != null)
                {
                    // When collapsed, the list box is disabled as well as hidden, so it takes no
                    // input.
                    ElementListBox.IsEnabled = value;
                    ElementListBox.Visibility = (value) ? Visibility.Visible : Visibility.Collapsed;

                    // Focus the list box events.
                    if (_expanded)
                        ElementListBox.Focus();
                }
            }
        
        }

        /// <summary>
        /// A reference taken before the template is applied points at _pending, which is emptied
        /// once its items have moved into the list box.
        /// </summary>
        public ObservableCollection<ListItem> Items
        {
            get
            {
                if (ElementListBox == null)
                    return _pending;
                else
                    return ElementListBox.Items;
            }
        }

        public int SelectedIndex
        {
            get 
            { 
                return _selectedIndex; 
            }
            set 
            { 
                _selectedIndex = value;
                // The index is stored as given; a value outside the range of Items sets the item
                // to null.
                _selectedItem = (value >= 0 && value < Items.Count) ? Items[value] : null;

                // Set Active
                if (ElementListBox != null && value >= 0)
                    ElementListBox.SetSelected(value);

                UpdateVisualState();
            }
        }

        public ListItem SelectedItem
        {
            get 
            { 
                return _selectedItem; 
            }
            set 
            { 
                _selectedItem = value;
                // IndexOf returns -1 when the item is not in Items; the list box is then told to
                // select by the item's key.
                _selectedIndex = Items.IndexOf(value);
                if (ElementListBox != null && _selectedItem != null)
                    ElementListBox.SetSelected(_selectedItem.Key); 
                UpdateVisualState();
            }
        }

        public string SelectedKey
        {
            get 
            {
                // Returns an empty string when nothing is selected, as SelectedValue does.
                if (_selectedItem == null)
                    return string.Empty;
                return _selectedItem.Key;
            }
        }

        public string SelectedValue
        {
            get 
            {
                if (_selectedItem == null)
                    return string.Empty;
                return _selectedItem.Value; 
            }
        }

        public string DefaultText { get { return _defaultText; } set { _defaultText = value; } }

        public override bool IsFocused
        {
            get { return (bool)GetValue(IsFocusedProperty); }
            set 
            {
                SetValue(IsFocusedProperty, value);
                // Mirrors focus into the top element's highlight.
                ElementSelected.Highlighted = value;
            }
        }
        #endregion

        #region Member Methods
        // Constructor
        public DropDownList()
        {
            // Tab Control
            Focusable = true;
            // Keyboard focus stops at this control once, and its height is fixed at 23.
            IsTabStop = true;
            TabNavigation = SWI.KeyboardNavigationMode.Once;
            Height = 23;
        }

        // This function allows for a datasource to be databound to the dropdownlist physical listbox..
        public override void DataBind()
        {
            // Does nothing until the template is applied. Otherwise it passes the field names and
            // the source to the list box, which does the actual population.
            if (ElementListBox != null)
            {
                ElementListBox.DataKeyField = _dataKeyField;
                ElementListBox.DataTextField = _dataTextField;
                ElementListBox.DataSource = DataSource;
                ElementListBox.DataBind();
            }
        }

        // This function sets the item selected via the key.
        public void SetSelected(string key)
        {
            // A linear search by key in which the first match wins when keys are duplicated. If no
            // key matches, the selection is left unchanged, and the list box's selection is never
            // updated here.
            for (int x = 0; x < Items.Count; x++)
            {
                if (Items[x].Key == key)
                {
                    _selectedIndex = x;
                    _selectedItem = Items[x];
                    UpdateVisualState();
                    return;
                }
            }
        }
        #endregion

        #region Framework Overrides
        // Responsible for setting the control's visual elements when the state of the control is changed.
        protected override void UpdateVisualState()
        {
            // Update
            if (ElementRoot != null)
            {
                //
                // Size, Position and Color
                ElementSelected.Height = Height;
                // The dropdown button is placed one unit in from the right edge; for example, a
                // Width of 120 and a button width of 17 give a left of 102.
                ElementSelected.Width = Width - 8;

                // Set selected text.
                if (_selectedIndex >= 0)
                {
                    // Selected item text.
                    ElementSelected.Value = ElementListBox.Items[_selectedIndex].Value; 
                }
                else
                {
                    // Default Text
                    ElementSelected.Value = _defaultText;
                }
                
                ElementRight.SetValue(Canvas.LeftProperty, Width - (ElementRight.Width + 1));

                //
                // Update Top
                //
                if (_selectedItem != null)
                {
                    // When an item is selected, its values replace the text taken by index above.
                    ElementSelected.ImageOffset = _selectedItem.ImageOffset;
                    ElementSelected.ImageURL = _selectedItem.ImageURL;
                    ElementSelected.TextOffset = _selectedItem.TextOffset;
                    ElementSelected.Key = _selectedItem.Key;
                    ElementSelected.Value = _selectedItem.Value;
                }
            }

            // Continue
            base.UpdateVisualState();
        }

        // Builds control tree.
        public override void OnApplyTemplate()
        {
            // Fetches the parts, sets up the top element and wires both it and the button to
            // Top_Clicked. It then places the list box just below the top element, overlapping by
            // one unit at Height-1. Next it moves the pending items in, restores the selection and
            // redraws.
            base.OnApplyTemplate();

            //
            // Elements
            ElementSelected = (ListItem)GetTemplateChild(ElementSelectedName);
            ElementRight = (Button)GetTemplateChild(ElementRightName);
            ElementListBox = (ListBox)GetTemplateChild(ElementListBoxName);
            
            // Initialize ListBox
            ListBox.CreateChild(ElementSelected, "Select an item", "-1");
            ElementSelected.StrokeThickness = 1;
            ElementSelected.Clicked += new EventHandler(Top_Clicked);

            // Dropdown Button Events
            ElementRight.Click += new RoutedEventHandler(Top_Clicked);

            // ListBox
            ElementListBox.SetValue(Canvas.TopProperty, Height-1);
            ElementListBox.SetValue(Canvas.LeftProperty, (double)0);
            ElementListBox.ItemSelected += new EventHandler(Child_Clicked);
            ElementListBox.Visibility = Visibility.Collapsed;
            ElementListBox.Width = Width;            
            ElementListBox.Focusable = true;
            ElementListBox.OpeningControl = this;

            //
            // Populate Pending Items.
            for (int x = 0; x < _pending.Count; x++)
                ElementListBox.Items.Add(_pending[x]);
            // Emptied so that the pending items are not added a second time.
            _pending.Clear();

            //
            // Set Selected Items
            ElementListBox.SelectedIndex = _selectedIndex;

            // Reapplies the selection by key now that the items live in the list box.
            if (_selectedItem != null)
                SetSelected(_selectedItem.Key);

            // Update Visual State
            UpdateVisualState();
        }
        #endregion

        #region Events
              // Size Change Event
        protected override void OnSizeChanged(object sender, SW.SizeChangedEventArgs e)
        {
            // Resizing recomputes the widths and the button position.
            UpdateVisualState();
        }

        // Key Down Event
        protected override void OnKeyDown(object sender, SWI.KeyEventArgs e)
        {
            // While collapsed, Down opens the list. While expanded, Down and Up move the list box
            // focus, and Enter selects the focused item, copies its key into this control and
            // collapses the list.
            if (IsEnabled && IsFocused)
            {
                if (!_expanded)
                {
                    if (e.Key == SWI.Key.Down)
                    {
                        if (ElementListBox.SelectedIndex < 0)
                            ElementListBox.FocusIndex = Math.Min(0, ElementListBox.Items.Count - 1);

                        // Expanded
                        Expanded = true;
                        ElementListBox.Next();
                    }

                }
                else
                {
                    if (e.Key == SWI.Key.Down)
                    {
                        ElementListBox.Next();
                    }
                    else if (e.Key == SWI.Key.Up)
                    {
                        // Moves the list box focus back one item.
                        ElementListBox.Previous();
                    }
                    else if (e.Key == SWI.Key.Enter)
                    {
                        // Collapse list.

                        // Set Index
                        ElementListBox.SetSelected(ElementListBox.FocusIndex);

                        // Set item
                        SetSelected(ElementListBox.SelectedItem.Key);

                        // Close List.
                        Expanded = false;
                    }
                }
            }
        }

        // Mouse Down Event
        protected override void OnMouseDown(object sender, SWI.MouseButtonEventArgs e)
        {

        }

        // Method which causes the drop down list to be expanded or collapsed.
        public void Top_Clicked(object sender, EventArgs e)
        {
            // Toggles the list open or closed; the top element and the button both call this.
            if (IsEnabled)
            {
                Expanded = !Expanded;
            }
        }

        // Method which causes an item in the drop down to be selected.
        public void Child_Clicked(object sender, EventArgs e)
        {
            // The sender must be a ListItem. It is selected by key, the list is collapsed, and
            // then ItemSelected is raised with the incoming arguments.
            ListItem li = (ListItem)sender;
            SetSelected(li.Key);
            Expanded = false;
            RaiseItemSelected(this, e);
        }

          
        // Raise Events
        protected virtual void RaiseDropDownClicked(object sender, EventArgs args)
        {
            // Raises DropDownClicked only when a handler is attached.
            if ((DropDownClicked != null))
                DropDownClicked(sender, args);
        }
        protected virtual void RaiseItemSelected(object sender, EventArgs args)
        {
            // Raises ItemSelected only when a handler is attached.
            if ((ItemSelected != null))
                ItemSelected(sender, args);
        }
        #endregion
    }
}
