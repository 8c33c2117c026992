/*
 * A list control that stacks ListItem children on a template canvas inside a scroll viewer, and
 * tracks one selected item and one keyboard-focused index. Items come from the Items collection or
 * from DataBind, which reads key and text properties from a DataSource by reflection. Any change
 * to Items lays out the children again through SyncItemsCollection. Layout only runs once
 * OnApplyTemplate has found the template parts, because Build and SyncItemsCollection skip their
 * work while ElementRoot is null. Clicking an item, or pressing Enter on the focused one, selects
 * it by key and raises ItemSelected, while Up and Down move the focus highlight.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Collections;
using System.Reflection;

namespace Liquid
{
    public class ListBox : DataboundLiquidControl
    {
        ObservableCollection<ListItem> _items = new ObservableCollection<ListItem>();

	    /// <summary>
	    /// Both indexes use -1 for none; _selectedIndex follows _selected, while _focusedIndex is
	    /// the keyboard highlight that Next and Previous move.
	    /// </summary>
	    int _selectedIndex = -1;
	    int _focusedIndex = -1;

	    /// <summary>
	    /// DataBind reads properties by reflection only when both fields are non-empty; otherwise
	    /// it uses each item's ToString for both key and text.
	    /// </summary>
	    string _dataTextField = string.Empty;
	    string _dataKeyField = string.Empty;

	    public ListBox()
	    {
		Focusable = true;
		IsTabStop = true;
		// Every add, remove or clear on Items re-runs the full layout, so in DataBind the Clear
		// and each Add each trigger one.
		_items.CollectionChanged += Items_CollectionChanged; 
	    }
	
	    /// <summary>
	    /// These part names are looked up in OnApplyTemplate, and the matching properties stay null
	    /// until then.
	    /// </summary>
	    internal const string ElementBackgroundName = "ElementBackground";
        internal System.Windows.Shapes.Rectangle ElementBackground { get; set; }
        internal const string ElementBorderName = "ElementBorder";
        internal System.Windows.Shapes.Rectangle ElementBorder { get; set; }
        internal const string ElementContainerName = "ElementContainer";
        internal System.Windows.Controls.ScrollViewer ElementContainer { get; set; }
        internal const string ElementChildrenName = "ElementChildren";
        internal System.Windows.Controls.Canvas ElementChildren { get; set; }
        public object ToolTip
        {
            get { return ToolTipService.GetToolTip(this); }
            set { ToolTipService.SetToolTip(this, value); }
        }
	
	    public DropDownList OpeningControl
	    { 
		    get { return _openingControl; }
		    set { _openingControl = value; }
	    }
	    DropDownList _openingControl = null; 

	    public string DataTextField
	    {
		get { return _dataTextField; }
		set { _dataTextField = value; }
	    }
	    public string DataKeyField
	    {
		get { return _dataKeyField; }
		set { _dataKeyField = value; }
	    }

	    public ObservableCollection<ListItem> Items
	    {
		get { return _items; }
	    }

	    /// <summary>
	    /// Setting highlights the item at the new index without changing the previous highlight or
	    /// scrolling; an index at or above Items.Count throws from the collection indexer.
	    /// </summary>
	    public int FocusIndex
	    {
		get { return _focusedIndex; }
		set 
		{ 
		    _focusedIndex = value;
		    if (_focusedIndex >= 0)
		    {
			_items[_focusedIndex].Highlighted = true;
		    }
		}
	    }
	    public int SelectedIndex
	    {
		get { return _selectedIndex; }
		// Goes through SetSelected so that item visuals and scrolling follow the new index.
		set { SetSelected(value); }
	    }
	    ListItem _selected = null;

        public ListItem SelectedItem
        {
            get { return this._selected; }
            // Assigns only the field, leaving _selectedIndex and the items' selected visuals as
            // they were.
            set { this._selected = value; }
        }

	    public string SelectedKey
	    {
		get { return (_selected == null) ? string.Empty : _selected.Key; }
	    }
	    public string SelectedValue
	    {
		get { return (_selected == null) ? string.Empty : _selected.Value; }
	    }

	    public override bool IsFocused
	    {
		    get { return (bool)GetValue(LiquidControl.IsFocusedProperty); }
		    set
		    {
			    SetValue(LiquidControl.IsFocusedProperty, value);
			    // When focus is gained, the focused item's highlight is cleared and the view
			    // scrolls to it; ScrollIntoView ignores -1.
			    if (value && (_items.Count >= 0))
			    {
				    if (_focusedIndex >= 0)
				    {
					    _items[_focusedIndex].Highlighted = false;
				    }
				    ScrollIntoView(_focusedIndex);
			    }
		    }
	    }

	    #region Events
	    public event EventHandler ItemSelected;
	    #endregion
	
        public override void DataBind()
        {
            // A null DataSource fails the IEnumerable test, so nothing happens. For example, with
            // DataKeyField "Id" and DataTextField "Name", an item with Id 5 and Name "Red" becomes
            // ListItem("5", "Red"), and a plain int 7 becomes ListItem("7", "7").
            if ((DataSource != null) && (DataSource is IEnumerable))
            {
                string key = string.Empty;
                string val = string.Empty;
                Items.Clear();
                IEnumerable items = (IEnumerable)DataSource;
                foreach (object item in items)
                {
                    if ((_dataKeyField.Length > 0) && (_dataTextField.Length > 0))
                    {
                        // GetProperty reads a public property by name, and Convert.ToString turns
                        // a null property value into an empty string.
                        key = Convert.ToString(item.GetType().InvokeMember(_dataKeyField, BindingFlags.GetProperty, null, item, null));
                        val = Convert.ToString(item.GetType().InvokeMember(_dataTextField, BindingFlags.GetProperty, null, item, null));
                    }
                    else
                    {
                        key = item.ToString();
                        val = key;
                    }
                    Items.Add(new ListItem(key, val));
                }
                // Build's default key "-1" leaves nothing selected unless an item has exactly that
                // key.
                Build();
            }
        }

	    public void SetSelected(string key)
	    {
		    // A key that is not found gives -1, which only clears the current selection.
		    SetSelected(IndexOfItem(key));
	    }
	    public void SetSelected(int index)
	    {
		// The old selection is cleared first, so a negative index leaves nothing selected, and an
		// index at or above Items.Count throws after that clearing.
		if (_selected != null)
		{
		    _selected.SetSelected(false);
		    _selected.Highlighted = false;
		    _selected = null;
		    _selectedIndex = -1;
		}
		if (index >= 0)
		{
		    _selected = _items[index];
		    _selected.SetSelected(true);
		    _selectedIndex = index;
		    
		    // Scrolling needs the template parts, so before the template is applied only the
		    // selection state changes.
		    if (ElementRoot != null)
		    {
			    ScrollIntoView(index);
		    }
		}
	    }

	    /// <summary>
	    /// Linear search: with duplicate keys the first match wins, and -1 means not found.
	    /// </summary>
	    public int IndexOfItem(string key)
	    {
		int result = -1;
		for (int i = 0; i < _items.Count; i++)
		{
		    if (_items[i].Key == key)
		    {
			result = i;
			break;
		    }
		}
		return result;
	    }
	
	    public static void CreateChild(ListItem item, string key, string value)
	    {
		    CreateChild(item, key, value, "");
	    }
	
	    public static void CreateChild(ListItem item, string key, string value, string imageURL)
	    {
            item.Key = key;
            item.Value = value;
            item.ImageURL = imageURL;
            // The fixed height of 20 is what Build adds to stack items one under another.
            item.Height = 20;
	    }

	    public void Build()
	    {
		    Build("-1"); 
	    }
	
	    public void Build(string selectedKey)
	    {
		    // Items are placed at a running Top, for example three items of height 20 at 0, 20 and
		    // 40, with Left 2 and a width 30 less than the control's.
		    double top = 0;

		    if (ElementRoot != null)
		    {
			    ElementChildren.Children.Clear();

			    for (int i = 0; i < _items.Count; i++)
			    {
				    _items[i].SetValue(Canvas.TopProperty, top);
				    _items[i].SetValue(Canvas.LeftProperty, (double)2);
				    // Removing the handler before adding it keeps repeated builds from subscribing
				    // an item twice.
				    _items[i].Clicked -= new EventHandler(Child_Clicked);
				    _items[i].Clicked += new EventHandler(Child_Clicked);

				    _items[i].Width = this.Width - 30;
				    _items[i].Highlighted = false;
				    _items[i].SetSelected(false);

				    ElementChildren.Children.Add(_items[i]);

				    top += _items[i].Height;
			    }

			    SetSelected(selectedKey);
		    }
	    }
	
	    public void Next()
	    {		
		    // Clamps at the last item, so with 5 items a focus of 4 stays at 4; on an empty list
		    // the result is -1.
		    int newIndex = _focusedIndex + 1;
		    if (newIndex >= _items.Count)
		    {
			    newIndex = _items.Count - 1;
		    }
		    MoveToNewIndex(newIndex);
	    }

	    public void Previous()
	    {
		    int newIndex = _focusedIndex - 1;
		    if (newIndex < 0)
		    {
			    // From -1 or 0 this gives 0, and on an empty list Math.Min(0, -1) gives -1.
			    newIndex = Math.Min(0, _items.Count - 1);
		    }
		    MoveToNewIndex(newIndex);
	    }

	    void MoveToNewIndex(int newIndex)
	    {
		    // Focus moves are ignored while the control is disabled.
		    if (IsEnabled)
		    {
			    if (_focusedIndex >= 0)
			    {
				    _items[_focusedIndex].Highlighted = false;
			    }

			    _focusedIndex = newIndex;

			    if (_focusedIndex >= 0)
			    {
				    _items[_focusedIndex].Highlighted = true;
				    ScrollIntoView(_focusedIndex);
			    }
		    }
	    }

	    void ScrollIntoView(int index)
	    {
		    if ((index >= 0) && (index < _items.Count))
		    {
			    double top = (double)_items[index].GetValue(Canvas.TopProperty);
			    // Scrolls only as far as needed. With viewport 100 and offset 0, an item at Top
			    // 120 and height 20 gives Min(120, Max(0, 40)) = 40, which aligns its bottom with
			    // the viewport. With offset 80 and Top 40 the result is 40, the item's top. A
			    // fully visible item keeps the current offset.
			    ElementContainer?.ScrollToVerticalOffset(Math.Min(top, Math.Max(ElementContainer.VerticalOffset, top + _items[index].Height - ElementContainer.ViewportHeight)));
		    }
	    }

	    /// <summary>
	    /// Lays items out the same way as Build, but resets the focus index and recomputes sizes
	    /// instead of choosing a selection; _selected and _selectedIndex keep their values.
	    /// </summary>
	    void SyncItemsCollection()
	    {
		    double top = 0;
		    _focusedIndex = -1;

		    if (ElementRoot != null)
		    {
			    ElementChildren.Children.Clear();

			    for (int i = 0; i < _items.Count; i++)
			    {
				    _items[i].SetValue(Canvas.TopProperty, top);
				    _items[i].SetValue(Canvas.LeftProperty, (double)2);
				    _items[i].Clicked -= new EventHandler(Child_Clicked);
				    _items[i].Clicked += new EventHandler(Child_Clicked);

				    _items[i].Width = this.Width - 30;
				    _items[i].Highlighted = false;
				    _items[i].SetSelected(false);

				    ElementChildren.Children.Add(_items[i]);

				    top += _items[i].Height;
			    }

			    UpdateVisualState();
			    RecalculateSize();
		    }
	    }

	    void RecalculateSize()
	    {
		// The canvas height becomes the largest Top plus Height among its children, so the scroll
		// viewer's range matches the stacked items; with no children it is 0.
		Point corner = new Point();
		foreach (UIElement p in ElementChildren.Children)
		{
		    if ((double)p.GetValue(Canvas.LeftProperty) + (double)p.GetValue(Canvas.WidthProperty) > corner.X)
		    {
		        corner.X = (double)p.GetValue(Canvas.LeftProperty) + (double)p.GetValue(Canvas.WidthProperty);
		    }
		    if ((double)p.GetValue(Canvas.TopProperty) + (double)p.GetValue(Canvas.HeightProperty) > corner.Y)
		    {
		        corner.Y = (double)p.GetValue(Canvas.TopProperty) + (double)p.GetValue(Canvas.HeightProperty);
		    }
		}
		ElementChildren.Height = corner.Y;
	    }
	    protected override void UpdateVisualState()
	    {
		    if (ElementRoot != null)
		    {
			    // The container is 2 smaller than the control, for example 198x98 inside a 200x100
			    // control, so it sits inside the border.
			    ElementContainer.Width = this.Width - 2;
			    ElementContainer.Height = this.Height - 2;

			    ElementBackground.Width = this.Width;
			    ElementBackground.Height = this.Height;

			    ElementBorder.Width = this.Width;
			    ElementBorder.Height = this.Height;
		    }

		    base.UpdateVisualState();
	    }

	    public override void OnApplyTemplate()
	    {
		    base.OnApplyTemplate();

            ElementBackground = (System.Windows.Shapes.Rectangle)GetTemplateChild(ElementBackgroundName);
            ElementBorder = (System.Windows.Shapes.Rectangle)GetTemplateChild(ElementBorderName);
            ElementContainer = (System.Windows.Controls.ScrollViewer)GetTemplateChild(ElementContainerName);
            ElementChildren = (System.Windows.Controls.Canvas)GetTemplateChild(ElementChildrenName);

		    GotFocus += new RoutedEventHandler(OnGotFocus);
		    LostFocus += new RoutedEventHandler(OnLostFocus);

		    // Lays out any items that were added before the template existed.
		    SyncItemsCollection();
	    }

	    void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
	    {
		    SyncItemsCollection();
	    }

	    protected override void OnSizeChanged(object sender, SizeChangedEventArgs e)
	    {
		    UpdateVisualState();
	    }

	    protected override void OnLoaded(object sender, RoutedEventArgs e)
	    {
		    base.OnLoaded(sender, e);
	    }

	    protected override void  OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
	    {
		    // Keys are handled only when the control is both enabled and focused.
		    if (IsEnabled && IsFocused)
		    {
			    if (e.Key == System.Windows.Input.Key.Down)
			    {
				    Next();
			    }
			    else if (e.Key == System.Windows.Input.Key.Up)
			    {
				    Previous();
			    }
			    else if (e.Key == Key.Enter)
			    {
				    if (_focusedIndex >= 0 && _focusedIndex < _items.Count)
				    {
					    // Enter treats the focused item as if it had been clicked.
					    Child_Clicked(_items[_focusedIndex], new EventArgs());
				    }
			    }
		    }
	    }

	    public void Child_Clicked(object sender, EventArgs e)
	    {
		    // Selection is by key, so among items with duplicate keys the first match is selected,
		    // while the clicked item is still passed as the sender.
		    SetSelected(((ListItem)sender).Key);
		    RaiseItemSelected(sender, e);
	    }

	    protected virtual void RaiseItemSelected(object sender, EventArgs args)
	    {
		    if (ItemSelected != null)
		    {
			    ItemSelected(sender, args);
		    }
	    }
    }
}
