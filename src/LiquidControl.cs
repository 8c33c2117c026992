/*
 * Gives every derived control a common base. The constructor sets the default style key to the
 * runtime type and wires key, size, load and focus events to virtual handlers that subclasses
 * override. OnApplyTemplate must run first, since the resource fallback in GetTemplateChild reads
 * ElementRoot. A key reaches OnKeyDown only on the innermost LiquidControl above its source, and
 * arrow keys are marked handled. Mouse events reach the virtual handlers only while
 * EnableBaseEvents is true, and focus events keep IsFocused in step with IsKeyboardFocusWithin.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace Liquid
{
    /// <summary>
    /// The base of every Liquid control: finds the template's parts and hands on its events.
    /// </summary>
    public class LiquidControl : Control
    {
        #region Element Members
        internal const string ElementRootName = "ElementRoot";

        /// <summary>
        /// Null until OnApplyTemplate runs, and still null afterwards if the template has no part
        /// of that name; GetTemplateChild checks for this before reading resources.
        /// </summary>
        internal Canvas ElementRoot { get; set; }
        #endregion

        #region Member Variables
        /// <summary>
        /// Records whether the mouse handlers are attached, so the setter attaches or detaches them
        /// only on a real change and never twice.
        /// </summary>
        private bool _enableBaseEvents = false;
        #endregion

        #region Properties
        /// <summary>
        /// Hides UIElement's read-only IsFocused with a settable property that defaults to false; a
        /// value set straight through SetValue, without the property below, does not call
        /// FocusedPropertyChanged.
        /// </summary>
        public static new readonly DependencyProperty IsFocusedProperty = DependencyProperty.Register("IsFocused", typeof(bool), typeof(LiquidControl), new PropertyMetadata(false));

        // The template's root canvas.
        internal Canvas Canvas
        {
            get { return ElementRoot; }
        }

        // Whether the keyboard focus is on the control or inside its template.
        public new virtual bool IsFocused
        {
            get
            {
                return (bool)GetValue(IsFocusedProperty);
            }
            set
            {
                SetValue(IsFocusedProperty, value);
                // Runs after the value is stored, so an override reads the new IsFocused; it runs
                // on every set, even when the value is unchanged.
                FocusedPropertyChanged(value);
            }
        }

        // Whether the mouse events are handed on to OnMouseDown, OnMouseUp, OnMouseMove, OnMouseEnter and OnMouseLeave.
        public bool EnableBaseEvents
        {
            get
            {
                return _enableBaseEvents;
            }
            set
            {
                if (value && !_enableBaseEvents)
                {
                    // The final true delivers the button events even after a child has marked them
                    // handled; MouseMove, MouseEnter and MouseLeave are added without that option.
                    AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnMouseDown), true);
                    AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnMouseUp), true);
                    MouseMove += OnMouseMove;
                    MouseEnter += OnMouseEnter;
                    MouseLeave += OnMouseLeave;
                }
                else if (!value && _enableBaseEvents)
                {
                    // RemoveHandler matches delegates by method and target, so a new delegate for
                    // the same method removes the one added above.
                    RemoveHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnMouseDown));
                    RemoveHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnMouseUp));
                    MouseMove -= OnMouseMove;
                    MouseEnter -= OnMouseEnter;
                    MouseLeave -= OnMouseLeave;
                }

                _enableBaseEvents = value;
            }
        }

        public KeyboardNavigationMode TabNavigation
        {
            // Reads and writes the attached KeyboardNavigation.TabNavigation value on this
            // control, which sets how Tab moves among its children.
            get { return KeyboardNavigation.GetTabNavigation(this); }
            set { KeyboardNavigation.SetTabNavigation(this, value); }
        }
        #endregion

        #region Member Methods
        // Constructor
        public LiquidControl()
        {
            // Looks up the default style by the runtime type, so each derived control gets its own
            // style from the assembly's theme resources, as the ThemeInfo attribute above directs.
            DefaultStyleKey = GetType();

            // PreviewKeyDown tunnels from the root down, so every LiquidControl on the path sees
            // the key; Control_PreviewKeyDown lets only the innermost one act on it.
            PreviewKeyDown += Control_PreviewKeyDown;
            KeyDown += Control_KeyDown;
            SizeChanged += OnSizeChanged;
            Loaded += OnLoaded;
            GotFocus += OnGotFocus;
            LostFocus += OnLostFocus;
        }

        // Returns the named part of the template, or else the resource of ElementRoot under that name.
        protected new DependencyObject GetTemplateChild(string childName)
        {
            DependencyObject child = base.GetTemplateChild(childName);

            if (child == null && ElementRoot != null)
            {
                // Resources of the root canvas, such as storyboards, are not template parts, so
                // they are looked up by key when no part has the name.
                child = ElementRoot.Resources[childName] as DependencyObject;

                // Begin() and Stop() without arguments use Storyboard.Target only.
                if (child is Storyboard)
                {
                    foreach (Timeline timeline in ((Storyboard)child).Children)
                    {
                        string targetName = Storyboard.GetTargetName(timeline);

                        if (!string.IsNullOrEmpty(targetName))
                        {
                            // Replaces the name with the element itself; if no template part has
                            // that name, the target is set to null.
                            Storyboard.SetTarget(timeline, base.GetTemplateChild(targetName));
                            // With the name cleared, a later lookup of the same storyboard skips
                            // this timeline, because its name is now empty.
                            timeline.ClearValue(Storyboard.TargetNameProperty);
                        }
                    }
                }
            }

            return child;
        }

        /// <summary>
        /// Empty by default; OnLoaded calls it once the control has been laid out.
        /// </summary>
        protected virtual void UpdateVisualState()
        {
        }

        /// <summary>
        /// Empty by default; the IsFocused setter calls it with the new value.
        /// </summary>
        protected virtual void FocusedPropertyChanged(bool value)
        {
        }
        #endregion

        #region Framework Overrides
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // A missing part leaves ElementRoot null; a part that is not a Canvas makes this cast
            // throw.
            ElementRoot = (Canvas)base.GetTemplateChild(ElementRootName);
        }
        #endregion

        #region Events
        // Hands the key on to the innermost Liquid control that holds the keyboard focus.
        private void Control_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The element that really has the focus, which may sit inside this control or inside a
            // LiquidControl nested in it.
            DependencyObject element = e.OriginalSource as DependencyObject;

            // Content elements such as a Run have no visual parent, so the walk takes their
            // logical parent and the visual parent of everything else.
            while (element != null && !(element is LiquidControl))
                element = element is ContentElement ? LogicalTreeHelper.GetParent(element) : VisualTreeHelper.GetParent(element);

            // Outer controls also see the tunnelling event but stop at a different control.
            // Handled is not set here, so KeyDown still bubbles afterwards.
            if (element == this)
                OnKeyDown(this, e);
        }

        // WPF moves the focus on an arrow key that is left unhandled, which takes it away from the control the key was for.
        private void Control_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down)
                e.Handled = true;
        }

        /// <summary>
        /// Called during the tunnelling phase, before any child's KeyDown handler; setting
        /// e.Handled here keeps the key from reaching them.
        /// </summary>
        protected virtual void OnKeyDown(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Called only while EnableBaseEvents is true, and for the left button only.
        /// </summary>
        protected virtual void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        protected virtual void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        protected virtual void OnMouseMove(object sender, MouseEventArgs e)
        {
        }

        protected virtual void OnMouseEnter(object sender, MouseEventArgs e)
        {
        }

        protected virtual void OnMouseLeave(object sender, MouseEventArgs e)
        {
        }

        protected virtual void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        // Only after the first layout do text blocks report their real size.
        protected virtual void OnLoaded(object sender, RoutedEventArgs e)
        {
            UpdateVisualState();
        }

        protected virtual void OnGotFocus(object sender, RoutedEventArgs e)
        {
            // GotFocus bubbles, so this also runs when the focus moves inside the control; the
            // comparison sets IsFocused, and so calls FocusedPropertyChanged, only when the two
            // values differ.
            if (IsKeyboardFocusWithin != IsFocused)
                IsFocused = IsKeyboardFocusWithin;
        }

        protected virtual void OnLostFocus(object sender, RoutedEventArgs e)
        {
            // Same check as in OnGotFocus: IsFocused takes the value of IsKeyboardFocusWithin as
            // read at this moment, and only when the two differ.
            if (IsKeyboardFocusWithin != IsFocused)
                IsFocused = IsKeyboardFocusWithin;
        }
        #endregion
    }
}
