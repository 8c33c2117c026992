/*
 * Implements a single-line text editor that draws its text in a TextBlock on a scrolling canvas,
 * while a hidden platform TextBox inside the template receives the actual keyboard input.
 * Characters typed into the hidden box arrive in Hidden_TextChanged and go through InsertText,
 * which filters them, enforces MaxLength, replaces the selection, moves the cursor and records an
 * undo state. Editing keys reach Delete and the cursor methods through OnKeyDown. Cursor,
 * selection, scrolling and mouse hit-testing all convert between character indices and pixels
 * through the _widths table that UpdateWidths builds from the displayed, possibly masked, string.
 * A repeating ElementTimer storyboard drives auto-scroll during drag selection and counts the
 * ticks used for double-click detection. The editing methods dereference template parts, so
 * OnApplyTemplate must have run first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Liquid.Components;

namespace Liquid
{
    /// <summary>
    /// A text box for entering text.
    /// </summary>
    public class TextBox : LiquidControl
    {
        /// <summary>
        /// These names are looked up with GetTemplateChild in OnApplyTemplate, so the template must
        /// declare parts with matching names.
        /// </summary>
        internal const string ElementCursorBlinkName        = "ElementCursorBlink";
        internal const string ElementTimerName              = "ElementTimer";
        internal const string ElementBackgroundName         = "ElementBackground";
        internal const string ElementClippingName           = "ElementClipping";
        internal const string ElementTextCanvasName         = "ElementTextCanvas";
        internal const string ElementSelectionName          = "ElementSelection";
        internal const string ElementTextName               = "ElementText";
        internal const string ElementCursorName             = "ElementCursor";
        internal const string ElementHiddenName             = "ElementHidden";

        internal System.Windows.Media.Animation.Storyboard  ElementCursorBlink      { get; set; }
        /// <summary>
        /// Each time this storyboard completes, Timer_Completed restarts it, so it serves as a
        /// repeating tick for auto-scroll and click timing.
        /// </summary>
        internal System.Windows.Media.Animation.Storyboard  ElementTimer            { get; set; }
        internal System.Windows.Shapes.Rectangle            ElementBackground       { get; set; }
        internal System.Windows.Media.RectangleGeometry     ElementClipping         { get; set; }
        internal System.Windows.Controls.Canvas             ElementTextCanvas       { get; set; }
        internal System.Windows.Shapes.Rectangle            ElementSelection        { get; set; }
        internal System.Windows.Controls.TextBlock          ElementText             { get; set; }
        internal System.Windows.Shapes.Rectangle            ElementCursor           { get; set; }
        /// <summary>
        /// This platform text box holds keyboard focus. Its content is either empty or a copy of
        /// the current selection; anything else that appears in it is treated as typed input.
        /// </summary>
        internal System.Windows.Controls.TextBox            ElementHidden           { get; set; }

        private TextHelper      _textHelper         = new TextHelper();
        private History         _history            = new History();
        /// <summary>
        /// The real text. ElementText may show mask characters in its place, but indices into both
        /// strings line up one to one.
        /// </summary>
        private string          _textString         = string.Empty;
        /// <summary>
        /// The cursor and selection are character indices into _textString. An index equal to the
        /// text length is valid because _widths has one more entry than there are characters.
        /// </summary>
        private int             _cursorIndex        = 0;
        private int             _selectionStart     = 0;
        private int             _selectionLength    = 0;
        /// <summary>
        /// Padding between the control edge and the text. It is subtracted from mouse positions and
        /// added to cursor positions.
        /// </summary>
        private double          _offsetX            = 4;
        private double          _offsetY            = 3;
        private bool            _mouseDown          = false;
        /// <summary>
        /// _widths[i] is the measured pixel width of the first i displayed characters. _widths[0]
        /// is the width of empty text and the last entry is the full width. The table is rebuilt
        /// whenever the text or style changes.
        /// </summary>
        private double[]        _widths             = null;
        private char            _passwordChar       = '●';
        /// <summary>
        /// Anchor index of a drag selection, fixed at mouse down.
        /// </summary>
        private int             _mouseDownCursorIndex = 0;
        private bool            _password           = false;
        private int             _maxLength          = 32767;
        private double          _round              = 5;
        private bool            _blockNonNumerics   = false;
        private bool            _scrollingLeft      = false;
        private bool            _scrollingRight     = false;
        /// <summary>
        /// Counted up by Timer_Completed and reset on each mouse down. A press arriving fewer than
        /// 10 ticks after the previous one is treated as a double click.
        /// </summary>
        private int             _ticksSinceLastMouseDown    = 0;
        /// <summary>
        /// Tells the IsFocused setter that focus came from a click, so it keeps the clicked cursor
        /// position instead of selecting all.
        /// </summary>
        private bool            _mouseDownFocus     = false;
        private string          _excludeCharacters  = string.Empty;
        private double          _scrollSpeed        = 5;
        /// <summary>
        /// Set by UndoRedo when the history has nothing to restore. The next change in the hidden
        /// box is then discarded rather than inserted.
        /// </summary>
        private bool            _ignoreNextText     = false;
        
        private string          _fontFamily         = "Arial";
        private double          _fontSize           = 14;
        private Brush           _foreground         = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));

        /// <summary>
        /// Raised when the <see cref="Liquid.TextBox"/> is clicked.
        /// </summary>
        public event EventHandler Clicked;

        /// <summary>
        /// The font of the <see cref="Liquid.TextBox"/>.
        /// </summary>
        public string FontFamily
        {
            get
            {
                return _fontFamily;
            }
            set
            {
                _fontFamily = value;
                // Applies the font to ElementText and re-measures widths, but only once the
                // template exists. Before that, the value is just stored.
                TextStyleChanged();
            }
        }

        /// <summary>
        /// The size of the font.
        /// </summary>
        public double FontSize
        {
            get
            {
                return _fontSize;
            }
            set
            {
                _fontSize = value;
                TextStyleChanged();
            }
        }

        /// <summary>
        /// The foreground brush of the <see cref="Liquid.TextBox"/>.
        /// </summary>
        public Brush Foreground
        {
            get
            {
                return _foreground;
            }
            set
            {
                _foreground = value;
                TextStyleChanged();
            }
        }
        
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
        /// Determines whether the letters entered are replaced with <see cref="Liquid.TextBox.PasswordCharacter"/>.
        /// </summary>
        public bool Password
        {
            get
            {
                return _password;
            }
            set
            {
                _password = value;
                // Re-masks first, then re-measures, so _widths matches the mask characters rather
                // than the real text.
                UpdateText();
                UpdateWidths();
            }
        }

        /// <summary>
        /// The character used for replacements if <see cref="Liquid.TextBox.Password"/> is set.
        /// </summary>
        public char PasswordCharacter
        {
            get
            {
                return _passwordChar;
            }
            set
            {
                // Not redrawn here. A new mask character shows the next time UpdateText runs.
                _passwordChar = value;
            }
        }

        /// <summary>
        /// The text within the <see cref="Liquid.TextBox"/>.
        /// </summary>
        public string Text
        {
            get
            {
                return _textString;
            }
            set
            {
                // Clamps the cursor and selection to the new length. Example: the text "hello"
                // with selection start 3 and length 2, set to "hi", gives start min(3,2)=2 and
                // length min(2,2−2)=0. MaxLength and history are not applied here.
                _textString = value;
                _cursorIndex = Math.Min(_cursorIndex, value.Length);
                _selectionStart = Math.Min(_selectionStart, value.Length);
                _selectionLength = Math.Min(_selectionLength, value.Length - _selectionStart);
                UpdateText();
                UpdateWidths();
            }
        }

        /// <summary>
        /// The current position of the text cursor.
        /// </summary>
        public int CursorIndex
        {
            get
            {
                return _cursorIndex;
            }
            set
            {
                // Not validated or redrawn. UpdateCursor skips positioning when the index lies
                // beyond the width table.
                _cursorIndex = value;
            }
        }

        /// <summary>
        /// The start index of the selection.
        /// </summary>
        public int SelectionStart
        {
            get
            {
                return _selectionStart;
            }
            set
            {
                // Stores the value only. The visual selection is updated by Select.
                if (_selectionStart != value)
                {
                    _selectionStart = value;
                }
            }
        }

        /// <summary>
        /// The length of the selection.
        /// </summary>
        public int SelectionLength
        {
            get
            {
                return _selectionLength;
            }
            set
            {
                if (_selectionLength != value)
                {
                    _selectionLength = value;
                }
            }
        }

        //methods
        /// <summary>
        /// Selects a portion of the text.
        /// </summary>
        /// <param name="start">The start position of the selection.</param>
        /// <param name="length">The length of the selection.</param>
        public void Select(int start, int length)
        {
            // The selected characters of the displayed text are copied into the hidden box and
            // selected there, with the TextChanged handler detached so this copy is not taken as
            // typing. In password mode the copy is mask characters. Typing then replaces that
            // hidden selection, which Hidden_TextChanged turns into a replacement of this
            // selection.
            SelectionStart = start;
            SelectionLength = length;

            if (length > 0)
            {
                ElementHidden.TextChanged -= Hidden_TextChanged;
                ElementHidden.Text = ElementText.Text.Substring(start, length);
                ElementHidden.TextChanged += Hidden_TextChanged;
                ElementHidden.Select(0, length);    
            }
            else
            {
                // Clearing the hidden box with the handler still attached is harmless, because
                // Hidden_TextChanged ignores empty text.
                ElementHidden.Text = "";
            }

            UpdateCursor();
        }

        /// <summary>
        /// Inserts text at the current position of the cursor.
        /// </summary>
        /// <param name="text">The text to insert.</param>
        /// <returns>True if the text was inserted.</returns>
        public bool InsertText(string text)
        {
            //get the current text
            string beginning = Text.Substring(0, _selectionStart);
            // The new text replaces the current selection. Example: "abcdef" with start 2 and
            // length 2, inserting "X", gives "ab"+"X"+"ef" = "abXef", with the cursor at 3.
            string ending = Text.Substring(_selectionStart + _selectionLength);
            string updatedText = string.Empty;

            //strip out excluded characters
            if (_excludeCharacters.Length > 0)
            {
                // ExcludeCharacters is a regular expression pattern; every match is removed from
                // the incoming text.
                text = System.Text.RegularExpressions.Regex.Replace(text, _excludeCharacters, "");
            }
            if (_blockNonNumerics)
            {
                // Keeps only digits and dots, so several dots can still be entered.
                text = System.Text.RegularExpressions.Regex.Replace(text, @"[^0-9\.]", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }

            //put it together
            updatedText = beginning + text + ending;

            //check for max length
            if (updatedText.Length > _maxLength || text.Length == 0)
            {
                // The insert is rejected without any change if the result would exceed MaxLength,
                // or if filtering removed every character.
                return false;
            }

            //update the text
            Text = updatedText;
            // The cursor lands just after the inserted text, and the selection collapses there.
            CursorIndex = beginning.Length + text.Length;
            Select(_cursorIndex, 0);

            //Update the cursor scrolling
            UpdateCursorScrolling();

            //add to the history
            _history.Add(new TextState(_selectionStart, _selectionLength, updatedText));
            return true;
        }

        /// <summary>
        /// Deletes a certain amount of text.
        /// </summary>
        /// <param name="deleteForward">Delete forward. If not, delete backward.</param>
        public void Delete(bool deleteForward)
        {
            // With no selection, forward delete removes the character after the cursor, and
            // backward delete removes the one before it and moves the cursor back. Example: "abc"
            // with start 1, deleting backward, gives "bc" with start 0. With a selection, the
            // selected text is removed and the cursor stays at its start.
            string beginning = Text.Substring(0, _selectionStart);
            string ending = Text.Substring(_selectionStart + _selectionLength);

            if (_selectionLength == 0)
            {
                if (deleteForward)
                {
                    if (ending.Length > 0)
                        Text = beginning + ending.Substring(1);
                }
                else
                {
                    if (_selectionStart > 0)
                    {
                        SelectionStart -= 1;
                        CursorIndex -= 1;
                        Text = beginning.Substring(0, beginning.Length - 1) + ending;
                    }
                }
            }
            else
            {
                Text = beginning + ending;
                _selectionLength = 0;
                CursorIndex = beginning.Length;
            }

            // Refreshes the hidden box and the cursor drawing for the new state.
            Select(_selectionStart, _selectionLength);

            //Update the cursor scrolling
            UpdateCursorScrolling();
        }

        /// <summary>
        /// Selects all of the text.
        /// </summary>
        public void SelectAll()
        {
            // The cursor goes to the end while the selection covers the whole text.
            _cursorIndex = ElementText.Text.Length;
            Select(0, _textString.Length);

            //Update the cursor scrolling
            UpdateCursorScrolling();
        }

        /// <summary>
        /// Removes the selection shading and keeps the cursor position.
        /// </summary>
        public void ClearSelection()
        {
            Select(_cursorIndex, 0);
        }

        /// <summary>
        /// Scrolls the cursor left.
        /// </summary>
        public void CursorLeft()
        {
            if (_cursorIndex > 0)
            {
                // Steps from the selection start rather than the cursor. With start 3 and any
                // selection length, the cursor lands at 2 and the selection collapses.
                _cursorIndex = Math.Max(_selectionStart - 1, 0);
                Select(_cursorIndex, 0);

                //Update the cursor scrolling
                UpdateCursorScrolling();
            }
        }

        /// <summary>
        /// Scrolls the cursor right.
        /// </summary>
        public void CursorRight()
        {
            if (_cursorIndex < ElementText.Text.Length)
            {
                // Steps one past the selection end, capped at the length. Example: "hello" with
                // start 1 and length 2 gives min(4,5)=4.
                _cursorIndex = Math.Min(_selectionStart + _selectionLength + 1, ElementText.Text.Length);
                Select(_cursorIndex, 0);

                //Update the cursor scrolling
                UpdateCursorScrolling();
            }
            else
            {
                // Already at the end: any remaining selection is only collapsed.
                if (SelectionLength > 0)
                {
                    ClearSelection();
                }
            }
        }

        /// <summary>
        /// Scrolls the cursor to the beginning.
        /// </summary>
        public void CursorHome()
        {
            _cursorIndex = 0;
            Select(_cursorIndex, 0);

            //Update the cursor scrolling
            UpdateCursorScrolling();
        }

        /// <summary>
        /// Scrolls the cursor to the end.
        /// </summary>
        public void CursorEnd()
        {
            _cursorIndex = ElementText.Text.Length;
            Select(_cursorIndex, 0);

            //Update the cursor scrolling
            UpdateCursorScrolling();
        }

        /// <summary>
        /// The offset of the text within the <see cref="Liquid.TextBox"/>.
        /// </summary>
        public double OffsetX
        {
            get
            {
                return _offsetX;
            }
            set
            {
                // The layout does not refresh here. The new padding is used by later cursor,
                // scroll and visual-state updates.
                _offsetX = value;
            }
        }
        
        /// <summary>
        /// The offset of the text within the <see cref="Liquid.TextBox"/>.
        /// </summary>
        public double OffsetY
        {
            get
            {
                return _offsetY;
            }
            set
            {
                _offsetY = value;
            }
        }

        /// <summary>
        /// The maximum amount of characters that can be entered.
        /// </summary>
        public int MaxLength
        {
            get
            {
                return _maxLength;
            }
            set
            {
                // Enforced only by InsertText; assigning Text directly can exceed it.
                _maxLength = value;
            }
        }

        /// <summary>
        /// Allow only numerics that include 0-9 and the . for decimals.
        /// </summary>
        public bool BlockNonNumerics
        {
            get
            {
                return _blockNonNumerics;
            }
            set
            {
                _blockNonNumerics = value;
            }
        }

        /// <summary>
        /// A custom regex statement that dictates which characters will not be allowed in the textbox.
        /// </summary>
        public string ExcludeCharacters
        {
            get
            {
                return _excludeCharacters;
            }
            set
            {
                _excludeCharacters = value;
            }
        }

        /// <summary>
        /// The amount the edges are rounded.
        /// </summary>
        public double Round
        {
            get
            {
                return _round;
            }
            set
            {
                _round = value;
            }
        }

        /// <summary>
        /// The distance the text scrolls per timer tick while selecting beyond the edges.
        /// </summary>
        public double ScrollSpeed
        {
            get
            {
                return _scrollSpeed;
            }
            set
            {
                _scrollSpeed = value;
            }
        }

        /// <summary>
        /// Makes the cursor visible in the <see cref="Liquid.TextBox"/>.
        /// </summary>
        public void ShowCursor()
        {
            // Both cursor methods do nothing while the control is disabled.
            if (!IsEnabled)
                return;

            //show visual cursor
            ElementCursor.Visibility = System.Windows.Visibility.Visible;
            ElementCursorBlink.Begin();
        }

        /// <summary>
        /// Makes the cursor invisible.
        /// </summary>
        public void HideCursor()
        {
            if (!IsEnabled)
                return;

            //hide visual cursor
            ElementCursor.Visibility = System.Windows.Visibility.Collapsed;
            ElementCursorBlink.Stop();
        }

        /// <summary>
        /// Stores the value and handles focus itself. Gaining focus from the keyboard selects all.
        /// Gaining it from a click (the _mouseDownFocus flag set in OnMouseDown) keeps the clicked
        /// cursor position and clears the flag. Either way, the hidden box then takes focus so
        /// typing reaches Hidden_TextChanged.
        /// </summary>
        public override bool IsFocused
        {
            get
            {
                return (bool)GetValue(IsFocusedProperty);
            }
            set
            {
                SetValue(IsFocusedProperty, value);

                //take care of focused property changes inside here.
                if (value)
                {
                    if (!_mouseDownFocus)
                    {
                        SelectAll();
                        ElementHidden.Text = ElementText.Text;
                    }
                    else
                    {
                        ElementHidden.Text = "";
                        _mouseDownFocus = false;
                    }

                    ShowCursor();

                    //make sure the keyboard focus works
                    ElementHidden.Focus();
                }
                else
                {
                    // Losing focus hides the cursor and collapses the selection at the cursor.
                    HideCursor();
                    ClearSelection();
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Liquid.TextBox"/> class.
        /// </summary>
        public TextBox()
        {
            // Defaults to 256×23 and takes part in tab navigation as a single stop.
            this.EnableBaseEvents = true;

            this.Focusable = true;
            this.IsTabStop = true;
            this.TabNavigation = KeyboardNavigationMode.Once;
            this.Width = 256;
            this.Height = 23;
        }

        /// <summary>
        /// Private method to take care of updating the text style.
        /// </summary>
        private void TextStyleChanged()
        {
            if (ElementRoot != null)
            {
                // Applies font, size and brush, then re-measures before refreshing the text.
                ElementText.FontFamily = new FontFamily(_fontFamily);
                ElementText.FontSize = _fontSize;
                ElementText.Foreground = _foreground;

                UpdateWidths();
                UpdateText();
            }
        }

        /// <summary>
        /// Performs an undo or redo based on what is passed in as object.
        /// </summary>
        /// <param name="obj">The text state to restore.</param>
        private void UndoRedo(object obj)
        {
            // Restores the stored text and selection, and places the cursor at the selection end.
            // The hidden box is cleared first so the restore is not taken as typing.
            if (obj != null && obj is TextState)
            {
                TextState textState = (TextState)obj;
                ElementHidden.Text = "";
                Text = textState.Text;
                _cursorIndex = textState.SelectionStart + textState.SelectionLength;

                Select(textState.SelectionStart, textState.SelectionLength);
            }
            else
            {
                // Nothing to undo or redo, so the next hidden-box text change is swallowed instead
                // of inserted.
                _ignoreNextText = true;
            }
        }

        private void UpdateText()
        {
            if (ElementRoot != null)
            {
                if (_password)
                {
                    ElementText.Text = "";

                    // In password mode, one mask character is shown per real character, so lengths
                    // and indices stay aligned.
                    for (int i = 0; i < _textString.Length; i++)
                    {
                        ElementText.Text += _passwordChar;
                    }
                }
                else
                {
                    ElementText.Text = _textString;
                }
            }
        }

        /// <summary>
        /// Returns the closest index of the character to the x position.
        /// </summary>
        /// <param name="x">The x position.</param>
        /// <returns>The character index.</returns>
        private int GetCursorIndex(double x)
        {
            // Converts an x position, measured from the text start, into the nearest character
            // boundary. Example: for widths [0,8,16,24] and x=13, x lies between 8 and 16 and the
            // midpoint is 12. Since 13 is at least 12, the result is 2.
            int index = 0;

            if (Text.Length == 0 || x <= 0)
            {
                return 0;
            }
            else
            {
                //calculate where the mouse is short on the text based on the scrolling
                double scrollX = (double)ElementTextCanvas.GetValue(Canvas.LeftProperty);

                if (scrollX < 0)
                {
                    // The canvas left edge is negative when the text is scrolled, so adding its
                    // magnitude turns a view position into a text position.
                    x += -scrollX;
                }

                //get the shortest character to the x position
                double midW = 0;
                
                // When x is past the last boundary, the loop ends at _widths.Length − 1, which is
                // the text length.
                for (index = 0; index < _widths.Length - 1; index++)
                {
                    if (x > _widths[index] && x < _widths[index + 1])
                    {
                        midW = _widths[index] + ((_widths[index + 1] - _widths[index]) * 0.5);
                        
                        if (x < midW)
                        {
                            break;
                        }
                        else
                        {
                            index++;
                            break;
                        }
                    }
                }

                //safeguard
                if (index == _widths.Length)
                {
                    return Text.Length;
                }
                else
                {
                    return index;
                }
            }
        }

        /// <summary>
        /// Measures every prefix of the displayed text by temporarily assigning it to ElementText.
        /// Example: "ab" gives widths for "", "a" and "ab". The full text is put back last, so
        /// ElementText ends up showing it again.
        /// </summary>
        private void UpdateWidths()
        {
            if (ElementRoot != null)
            {
                string text = ElementText.Text;
                int i = 0;
                _widths = new double[text.Length + 1];
                ElementText.Text = string.Empty;

                //get the text dimentions
                for (i = 0; i < text.Length; i++)
                {
                    ElementText.Text = text.Substring(0, i);
                    ElementText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    _widths[i] = ElementText.DesiredSize.Width;
                }

                ElementText.Text = text;
                ElementText.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                _widths[i] = ElementText.DesiredSize.Width;
            }
        }

        private void UpdateCursor()
        {
            if (_widths != null && _cursorIndex < _widths.Length)
            {
                // The cursor is rounded to a whole pixel. The selection rectangle spans from the
                // start boundary to the end boundary, in canvas coordinates that move with
                // scrolling.
                double cursorX = _widths[_cursorIndex] + _offsetX;
                double selectionX = _widths[_selectionStart] + _offsetX;
                double selectionWidth = _widths[_selectionStart + _selectionLength] - _widths[_selectionStart];

                ElementCursor.SetValue(Canvas.LeftProperty, Math.Round(cursorX));
                ElementSelection.SetValue(Canvas.LeftProperty, selectionX);
                ElementSelection.Width = selectionWidth;
            }
        }

        private void UpdateCursorScrolling()
        {
            if (_widths != null && _cursorIndex < _widths.Length)
            {
                double cursorX = _widths[_cursorIndex] + _offsetX;
                double scrollX = (double)ElementTextCanvas.GetValue(Canvas.LeftProperty);
                // The visible width is the canvas width minus padding on both sides. Example: 256
                // − 2×4 = 248.
                double scrollableWidth = (double)ElementTextCanvas.GetValue(System.Windows.FrameworkElement.WidthProperty) - (_offsetX * 2);

                if (_cursorIndex == 0)
                {
                    //cursor is at the beginning
                    scrollX = 0;
                }
                else if ((scrollX + cursorX) >= scrollableWidth)
                {
                    //scroll to the right to bring the cursor in the view
                    scrollX = scrollableWidth - cursorX;
                }
                else if ((scrollX + cursorX) < 0)
                {
                    //scroll to the left
                    scrollX = -_widths[_cursorIndex - 1];
                }

                // The text is never shifted right of its home position.
                if (scrollX > 0)
                {
                    scrollX = 0;
                }

                ElementTextCanvas.SetValue(Canvas.LeftProperty, scrollX);
            }
        }

        /// <summary>
        /// A positive distance moves the text right, revealing earlier characters. The result is
        /// clamped to 0 when the text fits or would move past its start, and otherwise so the text
        /// end does not move left of the right edge.
        /// </summary>
        private void Scroll(double distance)
        {
            double scrollX = (double)ElementTextCanvas.GetValue(Canvas.LeftProperty);
            double scrollableWidth = (double)ElementTextCanvas.GetValue(System.Windows.FrameworkElement.WidthProperty) - (_offsetX * 2);

            scrollX += distance;

            if (scrollX > 0 || ElementText.ActualWidth <= scrollableWidth)
            {
                scrollX = 0;
            }
            else
            {
                if (distance < 0)
                {
                    if (-scrollX + scrollableWidth > ElementText.ActualWidth)
                        scrollX = scrollableWidth - ElementText.ActualWidth;
                }
                else
                {
                    if (-scrollX + scrollableWidth > ElementText.ActualWidth)
                        scrollX = scrollableWidth - ElementText.ActualWidth;
                }
            }

            ElementTextCanvas.SetValue(Canvas.LeftProperty, scrollX);
        }

        protected override void UpdateVisualState()
        {
            if (ElementRoot != null)
            {
                // The cursor and selection height leave vertical padding on both sides. Example:
                // 23 − 2×3 = 17.
                double height = this.Height - (_offsetY * 2);

                ElementBackground.Width = this.Width;
                ElementBackground.Height = this.Height;

                ElementTextCanvas.Width = this.Width;
                ElementTextCanvas.Height = this.Height;

                // The clip is inset horizontally by the padding, so scrolled text is hidden
                // beneath the edges.
                ElementClipping.SetValue(RectangleGeometry.RectProperty, new Rect(_offsetX, _offsetY, this.Width - (_offsetX * 2), this.Height));

                ElementSelection.Height = height;

                ElementCursor.Height = height;

                UpdateWidths();
            }

            base.UpdateVisualState();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            ElementCursorBlink =     (System.Windows.Media.Animation.Storyboard)GetTemplateChild(ElementCursorBlinkName);
            ElementTimer =           (System.Windows.Media.Animation.Storyboard)GetTemplateChild(ElementTimerName);
            ElementBackground =      (System.Windows.Shapes.Rectangle)GetTemplateChild(ElementBackgroundName);
            ElementClipping =        (System.Windows.Media.RectangleGeometry)GetTemplateChild(ElementClippingName);
            ElementTextCanvas =      (System.Windows.Controls.Canvas)GetTemplateChild(ElementTextCanvasName);
            ElementSelection =       (System.Windows.Shapes.Rectangle)GetTemplateChild(ElementSelectionName);
            ElementText =            (System.Windows.Controls.TextBlock)GetTemplateChild(ElementTextName);
            ElementHidden =          (System.Windows.Controls.TextBox)GetTemplateChild(ElementHiddenName);
            ElementCursor =          (System.Windows.Shapes.Rectangle)GetTemplateChild(ElementCursorName);

            // Typed input and timer ticks are wired here. Starting ElementTimer elsewhere is what
            // makes the tick loop run.
            ElementHidden.TextChanged += new TextChangedEventHandler(Hidden_TextChanged);
            ElementTimer.Completed += new EventHandler(Timer_Completed);

            //make the starting point and empty text box for the history
            _history.Add(new TextState(0, 0, string.Empty));

            this.Cursor = Cursors.IBeam;

            // Re-running the setter pushes any text assigned before the template existed into
            // ElementText.
            Text = _textString;
            TextStyleChanged();
            UpdateVisualState();
        }

        /// <summary>
        /// Left empty so the base behaviour does not run; focus changes are handled in the
        /// IsFocused setter.
        /// </summary>
        protected override void FocusedPropertyChanged(bool value)
        {
        }

        private void Hidden_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Text is inserted only when nothing is selected inside the hidden box. This covers a
            // fresh keystroke, or typing that has replaced the mirrored selection.
            if (ElementHidden.Text.Length > 0 && ElementHidden.SelectionLength == 0 && !_ignoreNextText)
            {
                InsertText(ElementHidden.Text);
                // Clearing the hidden box triggers this handler again, but with empty text it does
                // nothing.
                ElementHidden.Text = "";
            }

            if (_ignoreNextText)
            {
                ElementHidden.Text = "";
            }

            // The flag is always reset, so it swallows at most one change.
            _ignoreNextText = false;
        }

        protected override void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (!IsEnabled)
                return;

            if (IsFocused)
            {
                //reset scrolling
                _scrollingLeft = false;
                _scrollingRight = false;

                switch (e.Key)
                {
                    case Key.Back:
                        Delete(false);
                        break;

                    case Key.End:
                        CursorEnd();
                        break;

                    case Key.Home:
                        CursorHome();
                        break;

                    case Key.Left:
                        CursorLeft();
                        break;

                    case Key.Right:
                        CursorRight();
                        break;

                    case Key.Delete:
                        Delete(true);
                        break;

                    case Key.Tab:
                        // Tab and unhandled keys are marked unhandled so they continue to other
                        // handlers.
                        e.Handled = false;
                        break;

                    default:
                        // Exact equality means Ctrl+Z and Ctrl+Y only act when Control is the only
                        // modifier held.
                        if (Keyboard.Modifiers == ModifierKeys.Control)
                        {
                            if (e.Key == Key.Z)
                            {
                                UndoRedo(_history.Undo());
                            }
                            else if (e.Key == Key.Y)
                            {
                                UndoRedo(_history.Redo());
                            }
                        }
                        else
                        {
                            e.Handled = false;
                        }
                        break;
                }
            }
        }

        protected override void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            Point mousePoint = e.GetPosition(sender as UIElement);
            mousePoint.X -= _offsetX;
            mousePoint.Y -= _offsetY;
            
            // Fewer than 10 timer ticks since the previous press counts as a double click, which
            // selects the word under the pointer.
            if (_ticksSinceLastMouseDown < 10)
            {
                //they double clicked, select the current word
                int mouseCursorIndex = GetCursorIndex(mousePoint.X);
                _textHelper.GetWordAtIndex(_textString, mouseCursorIndex, out _selectionStart, out _selectionLength);
                _cursorIndex = _selectionStart + _selectionLength;
                _mouseDownCursorIndex = _selectionStart;

                Select(_selectionStart, _selectionLength);
            }
            else
            {
                // Clicked is raised before the enabled check, so it fires even when the control is
                // disabled.
                RaiseClicked(this, EventArgs.Empty);

                if (!IsEnabled)
                    return;

                Canvas.CaptureMouse();
                base.OnMouseDown(sender, e);

                mousePoint = e.GetPosition(sender as UIElement);
                mousePoint.X -= _offsetX;
                mousePoint.Y -= _offsetY;
                
                _cursorIndex = GetCursorIndex(mousePoint.X);
                _mouseDownCursorIndex = _cursorIndex;

                if (!IsFocused)
                {
                    // Set before Focus so the IsFocused setter, which reads and clears this flag,
                    // does not select all.
                    _mouseDownFocus = true;
                    Focus();
                }

                _mouseDown = true;
                Select(_cursorIndex, 0);
                UpdateCursor();
            }

            // Reset after both branches, so a third rapid press also counts as a double click.
            _ticksSinceLastMouseDown = 0;
        }

        protected override void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!IsEnabled)
                return;

            Canvas.ReleaseMouseCapture();
            _mouseDown = false;
        }

        protected override void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!IsEnabled)
                return;

            base.OnMouseMove(sender, e);

            _scrollingLeft = false;
            _scrollingRight = false;

            if (_mouseDown)
            {
                Point mousePoint = e.GetPosition(sender as UIElement);
                mousePoint.X -= _offsetX;
                mousePoint.Y -= _offsetY;
                
                // The selection always runs from the smaller to the larger of the anchor and the
                // current index. Example: anchor 5 and pointer index 2 give start 2, length 3 and
                // cursor 2.
                _cursorIndex = GetCursorIndex(mousePoint.X);

                //determine selection start and selection length
                if (_cursorIndex > _mouseDownCursorIndex)
                {
                    _selectionStart = _mouseDownCursorIndex;
                    SelectionLength = _cursorIndex - _mouseDownCursorIndex;
                }
                else
                {
                    _selectionStart = _cursorIndex;
                    _selectionLength = _mouseDownCursorIndex - _cursorIndex;
                }

                Select(_selectionStart, _selectionLength);
                UpdateCursor();

                // The pointer being at or past either edge turns on auto-scroll, which
                // Timer_Completed applies on each tick.
                _scrollingLeft = mousePoint.X <= 0;
                _scrollingRight = mousePoint.X >= this.Width;
            }
        }

        private void Timer_Completed(object sender, EventArgs e)
        {
            if (_scrollingLeft)
            {
                // Scrolling left uses a positive distance, which moves the text right.
                Scroll(_scrollSpeed);
            }
            else if (_scrollingRight)
            {
                Scroll(-_scrollSpeed);
            }

            _ticksSinceLastMouseDown++;

            // Capping the counter avoids overflow and keeps it well above the double-click
            // threshold of 10.
            if (_ticksSinceLastMouseDown > 1024)
                _ticksSinceLastMouseDown = 512;

            // Restarting the storyboard on completion is what makes the timer repeat.
            ElementTimer.Begin();
        }

        protected virtual void RaiseClicked(object sender, EventArgs args)
        {
            if (Clicked != null)
            {
                Clicked(sender, args);
            }
        }
    }
}
