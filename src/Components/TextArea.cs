/*
 * A multi-line text editing control that draws its text as a stack of TextBlocks on a Canvas
 * inside a ScrollViewer, with its own cursor rectangle and three highlight rectangles for the
 * selection. Text is split on '\n' into paragraphs, and paragraphs wider than the area are wrapped
 * into several blocks; each block records its character offset, which excludes newlines, and its
 * paragraph number, and the two are added to get positions in the full string. Typed characters
 * reach the control through a hidden TextBox and are inserted over the current selection, while
 * navigation and deletion keys go through OnKeyDown. Mouse presses and drags map points to
 * TextPosition values to place the cursor or extend a selection, and a restarting storyboard
 * counts ticks so that a second press soon after the first selects a word. Template parts are
 * resolved in OnApplyTemplate, and most members dereference them or the block list, so they work
 * only after the template is applied.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Liquid.Components;

namespace Liquid
{
    /// <summary>
    /// Keeps the cursor, the selection ends and the drag anchor as TextPosition values: a block
    /// number, a character index inside that block and a pixel position on the canvas.
    /// </summary>
    public class TextArea
        : LiquidControl
    {
        /// <summary>
        /// Measures text, wraps lines and converts between string indices and pixel points, using
        /// the font pushed into it by TextStyleChanged through Update.
        /// </summary>
        private TextHelper _textHelper = new TextHelper();
        /// <summary>
        /// Anchor of a mouse drag; ClearSelection sets it to the cursor, so a drag selects between
        /// the press point and the pointer.
        /// </summary>
        private TextPosition _dragBegin = new TextPosition();
        /// <summary>
        /// Index here counts characters inside block _cursorIndex.Block only; GetFullIndex turns it
        /// into an offset in the whole string.
        /// </summary>
        private TextPosition _cursorIndex = new TextPosition();
        /// <summary>
        /// Mouse dragging, SelectAll and word selection pass these in text order, so the start
        /// comes before the end in full-index terms.
        /// </summary>
        private TextPosition _selectionStart = new TextPosition();
        private TextPosition _selectionEnd = new TextPosition();
        /// <summary>
        /// Created in OnApplyTemplate; the start rectangle covers the first selected line from the
        /// selection start, the body covers whole lines in between, and the end rectangle covers
        /// the last line up to the selection end.
        /// </summary>
        Rectangle _hilightStart = null;
        Rectangle _hilightBody = null;
        Rectangle _hilightEnd = null;

        /// <summary>
        /// Number of selected characters, newlines included; zero means there is no selection,
        /// which switches Delete to single-character mode.
        /// </summary>
        private int _selectionLength = 0;
        private bool _mouseDown;
        /// <summary>
        /// Length of the whole text including '\n' characters, reset by TextChanged; it is the
        /// highest index the cursor may take.
        /// </summary>
        private int _textLength = 0;
        /// <summary>
        /// A negative value means no limit; otherwise InsertText drops any insertion that would
        /// make the text longer than this.
        /// </summary>
        private int _maxLength = -1;
        private bool _blockNonNumerics = false;
        /// <summary>
        /// Counts ElementTimer completions since the last mouse press; it starts at 20 so the first
        /// press is not taken as a double click, whose threshold is 10.
        /// </summary>
        private int _ticksSinceLastMouseDown = 20;

        /// <summary>
        /// One entry per displayed line in top-to-bottom order, so wrapped paragraphs take several
        /// entries; stays null until TextChanged first runs.
        /// </summary>
        private List<TextBlockExtentions> _textBlocks = null;
        /// <summary>
        /// Holds text assigned before the template exists; OnApplyTemplate lays it out.
        /// </summary>
        private string _initialText = String.Empty;
        /// <summary>
        /// Width kept free on the right for the vertical scrollbar; it is subtracted from the wrap
        /// width and clicks inside this strip are ignored.
        /// </summary>
        private double _scrollBarWidth = 24d;

        private string _fontFamily = "Arial";
        private double _fontSize = 14d;
        /// <summary>
        /// Default foreground is opaque black.
        /// </summary>
        private System.Windows.Media.Brush _foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0, 0, 0));

        #region Region Names
        /// <summary>
        /// Names passed to GetTemplateChild in OnApplyTemplate.
        /// </summary>
        internal const string ElementCursorBlinkName = "ElementCursorBlink";
        internal const string ElementContainerName = "ElementContainer";
        internal const string ElementChildrenName = "ElementChildren";
        internal const string ElementBackgroundName = "ElementBackground";
        internal const string ElementBorderName = "ElementBorder";
        internal const string ElementHiddenName = "ElementHidden";
        internal const string ElementTimerName = "ElementTimer";
        internal const string ElementTemplateName = "ElementTemplate";
        internal const string ElementCursorName = "ElementCursor";
        #endregion
        #region Parts
        /// <summary>
        /// Parts stay null until OnApplyTemplate, and a part that is missing or of another type
        /// stays null because of the "as" casts.
        /// </summary>
        internal System.Windows.Media.Animation.Storyboard ElementCursorBlink { get; set; }
        internal System.Windows.Controls.ScrollViewer ElementContainer { get; set; }
        internal System.Windows.Controls.Canvas ElementChildren { get; set; }
        internal System.Windows.Shapes.Rectangle ElementBackground { get; set; }
        internal System.Windows.Shapes.Rectangle ElementBorder { get; set; }
        internal System.Windows.Controls.TextBox ElementHidden { get; set; }
        internal System.Windows.Media.Animation.Storyboard ElementTimer { get; set; }
        internal System.Windows.Controls.TextBlock ElementTemplate { get; set; }
        internal System.Windows.Shapes.Rectangle ElementCursor { get; set; }
        #endregion

        /// <summary>
        /// Setting this stores the value and re-lays out the text through TextStyleChanged, which
        /// does nothing before the template is applied; the stored value is then used when
        /// OnApplyTemplate calls TextStyleChanged.
        /// </summary>
        public string FontFamily
        {
            get { return _fontFamily; }
            set
            {
                _fontFamily = value;
                TextStyleChanged();
            }
        }

        public double FontSize
        {
            get { return _fontSize; }
            set
            {
                _fontSize = value;
                TextStyleChanged();
            }
        }

        public System.Windows.Media.Brush Foreground
        {
            get { return _foreground; }
            set
            {
                _foreground = value;
                TextStyleChanged();
            }
        }

        /// <summary>
        /// Reads and writes the tooltip as the ToolTipService attached property on this control.
        /// </summary>
        public object ToolTip
        {
            get { return ToolTipService.GetToolTip(this); }
            set { ToolTipService.SetToolTip(this, value); }
        }

        /// <summary>
        /// The getter rebuilds the string from the displayed blocks, so before the template is
        /// applied it returns an empty string even if a value was assigned.
        /// </summary>
        public string Text
        {
            get
            {
                return ConcatenateTextBlocks();
            }
            set
            {
                // Without a template there is nowhere to lay out the text, so the value is kept
                // for OnApplyTemplate; otherwise the blocks are rebuilt at once and the cursor
                // fields are not touched.
                if (ElementRoot == null)
                {
                    _initialText = value;
                }
                else
                {
                    TextChanged(value);
                }
            }
        }

        /// <summary>
        /// Setting this only overwrites the cached count; the next TextChanged replaces it with the
        /// real text length.
        /// </summary>
        public int Length
        {
            get { return _textLength; }
            set { _textLength = value; }
        }

        public int MaxLength
        {
            get { return _maxLength; }
            set { _maxLength = value; }
        }

        public bool BlockNonNumerics
        {
            get { return _blockNonNumerics; }
            set { _blockNonNumerics = value; }
        }

        /// <summary>
        /// Losing focus collapses the selection onto the cursor and hides the cursor; gaining focus
        /// shows the blinking cursor and moves keyboard focus to the hidden TextBox, whose
        /// TextChanged handler receives typed characters.
        /// </summary>
        public override bool IsFocused
        {
            get
            {
                return (bool)GetValue(LiquidControl.IsFocusedProperty);
            }
            set
            {
                SetValue(LiquidControl.IsFocusedProperty, value);
                if (value == false)
                {
                    // The selection is cleared before UpdateCursor so the redraw collapses the
                    // highlight rectangles.
                    ClearSelection();
                    UpdateCursor();
                    HideCursor();
                }
                else
                {
                    UpdateCursor();
                    ShowCursor();
                    ElementHidden.Focus();
                }
            }
        }

        /// <summary>
        /// Counts displayed lines, so a wrapped paragraph adds one per piece.
        /// </summary>
        public int LineCount
        {
            get
            {
                if (_textBlocks != null)
                {
                    return _textBlocks.Count;
                }

                return 0;
            }
        }

        /// <summary>
        /// Defaults to a 200 by 200 size and makes the control a focusable single tab stop.
        /// </summary>
        public TextArea()
        {
            EnableBaseEvents = true;
            Width = 200d;
            Height = 200d;
            Focusable = true;
            IsTabStop = true;
            TabNavigation = KeyboardNavigationMode.Once;
        }

        /// <summary>
        /// Replaces the selected range, which is empty when nothing is selected, with the given
        /// text and puts the cursor after it with no selection; for "abc" with the cursor at full
        /// index 1, inserting "X" gives "aXbc" and SetIndex(2).
        /// </summary>
        public void InsertText(string text)
        {
            string start = Text.Substring(0, GetFullIndex(_selectionStart));
            string final = Text.Substring(GetFullIndex(_selectionEnd));
            string newText = start + text + final;
            // The limit applies to the whole resulting text, and an insertion over the limit is
            // dropped as a whole rather than cut short.
            if (_maxLength >= 0 && newText.Length > _maxLength)
            {
                return;
            }

            // Assigning Text rebuilds every block, so TextPositions computed before are stale;
            // SetIndex rebuilds the cursor from the full index.
            Text = newText;
            SetIndex(start.Length + text.Length, true);
            ScrollIntoPosition();
        }

        /// <summary>
        /// With a selection, removes it whichever way is asked; without one, removes the character
        /// after the cursor (forward) or before it (backward), using _selectionStart as the cursor
        /// since the selection is collapsed there. For "abc" with the cursor at 2, a backward
        /// delete gives "ac" with the cursor at 1.
        /// </summary>
        public void Delete(bool deleteForward)
        {
            string start = Text.Substring(0, GetFullIndex(_selectionStart));
            string final = Text.Substring(GetFullIndex(_selectionEnd));

            if (_selectionLength == 0)
            {
                if (deleteForward)
                {
                    if (final.Length > 0)
                    {
                        Text = start + final.Substring(1);
                        SetIndex(start.Length, true);
                    }

                }
                else
                {
                    // At the very start of the text a backward delete does nothing.
                    if (GetFullIndex(_selectionStart) > 0)
                    {
                        Text = start.Substring(0, start.Length - 1) + final;
                        SetIndex(start.Length - 1, true);
                    }
                }
            }
            else
            {
                Text = start + final;
                SetIndex(start.Length, true);
            }
            ScrollIntoPosition();
        }

        /// <summary>
        /// Inserting '\n' starts a new paragraph, and thus a new block, once TextChanged re-splits
        /// the text.
        /// </summary>
        public void NewLine()
        {
            InsertText("\n");
        }

        /// <summary>
        /// Steps one full index back, so crossing a line break between paragraphs takes one step;
        /// SetIndex with true also drops any selection.
        /// </summary>
        public void CursorLeft()
        {
            int index = GetFullIndex(_cursorIndex);

            if (index > 0)
            {
                SetIndex(index - 1, true);
            }
            ScrollIntoPosition();
        }

        public void CursorRight()
        {
            int index = GetFullIndex(_cursorIndex);

            // At the end of the text the cursor cannot move further, so only the selection is
            // cleared and the cursor redrawn.
            if (index < _textLength)
            {
                SetIndex(index + 1, true);
            }
            else if (index == _textLength)
            {
                ClearSelection();
                UpdateCursor();
            }
            ScrollIntoPosition();
        }

        /// <summary>
        /// Keeps the cursor's pixel column rather than its character count by hit-testing the
        /// current X position in the next line's text; on the last line nothing happens.
        /// </summary>
        public void CursorDown()
        {
            int nextBlock = _cursorIndex.Block + 1;
            TextPosition newPosition;
            if (_cursorIndex.Block < _textBlocks.Count - 1)
            {
                newPosition = _textHelper.GetPositionInString(_textBlocks[nextBlock].Text.Text, _cursorIndex.Position);
                newPosition.Block = nextBlock;
                if (newPosition != null)
                {
                    SetIndex(GetFullIndex(newPosition), true);
                    ScrollIntoPosition();
                }
            }
        }

        /// <summary>
        /// Mirror of CursorDown: hit-tests the current pixel column in the previous line; on the
        /// first line nothing happens.
        /// </summary>
        public void CursorUp()
        {
            int nextBlock = _cursorIndex.Block - 1;
            TextPosition newPosition;
            if (_cursorIndex.Block > 0)
            {
                newPosition = _textHelper.GetPositionInString(_textBlocks[nextBlock].Text.Text, _cursorIndex.Position);
                if (newPosition != null)
                {
                    newPosition.Block = nextBlock;
                    SetIndex(GetFullIndex(newPosition), true);
                    ScrollIntoPosition();
                }
            }
        }

        /// <summary>
        /// Does nothing while the control is disabled; otherwise shows the cursor rectangle and
        /// starts its blink storyboard.
        /// </summary>
        public void ShowCursor()
        {
            if (IsEnabled)
            {
                ElementCursor.Visibility = Visibility.Visible;
                ElementCursorBlink.Begin();
            }
        }

        public void HideCursor()
        {
            if (IsEnabled)
            {
                ElementCursor.Visibility = Visibility.Collapsed;
                ElementCursorBlink.Stop();
            }
        }

        /// <summary>
        /// Selection runs from index 0 of the first block to the end of the last; the cursor is
        /// moved to the end with updateSelection false, then SetSelection sets the selection and
        /// the hidden TextBox.
        /// </summary>
        public void SelectAll()
        {
            TextPosition start = GetTextPosition(0, 0);
            TextPosition end = GetTextPosition(_textBlocks.Count - 1, _textBlocks[_textBlocks.Count - 1].Text.Text.Length);

            SetIndex(_textLength, false);
            SetSelection(start, end);
        }

        /// <summary>
        /// Collapses the selection and the drag anchor onto the cursor using copies, so later
        /// changes to _cursorIndex do not move them, and empties the hidden TextBox.
        /// </summary>
        public void ClearSelection()
        {
            _dragBegin = new TextPosition(_cursorIndex);
            _selectionStart = new TextPosition(_cursorIndex);
            _selectionEnd = new TextPosition(_cursorIndex);
            _selectionLength = 0;
            UpdateHiddenSelection(0, 0);
        }

        /// <summary>
        /// Mirrors the selected text into the hidden TextBox and selects all of it there; the
        /// handler is detached while Text is set so that this assignment is not inserted as typed
        /// input by Hidden_TextChanged.
        /// </summary>
        private void UpdateHiddenSelection(int start, int length)
        {
            if (length > 0)
            {
                ElementHidden.TextChanged -= Hidden_TextChanged;
                ElementHidden.Text = Text.Substring(start, length);
                ElementHidden.TextChanged += Hidden_TextChanged;
                ElementHidden.Select(0, length);
            }
            else
            {
                // The handler stays attached here, but Hidden_TextChanged ignores the event
                // because the text is then empty.
                ElementHidden.Text = "";
            }
        }

        /// <summary>
        /// Block offsets count characters only, and the paragraph number adds one for each '\n'
        /// before the block. For "ab\ncd" the blocks are (offset 0, paragraph 0) "ab" and (offset
        /// 2, paragraph 1) "cd"; block 1 index 1 gives 2 + 1 + 1 = 4, the position of 'd'.
        /// </summary>
        private int GetFullIndex(TextPosition position)
        {
            return _textBlocks[position.Block].Index + position.Index + _textBlocks[position.Block].Paragraph;
        }

        /// <summary>
        /// Given a point on the screen calculate the corrospanding cursor index, return null if there is non there.
        /// </summary>
        private TextPosition GetCursorPosition(System.Windows.Point p)
        {
            TextBlockExtentions t;
            TextPosition result = null;
            TextPosition tempPosition;
            // Moves the point into text coordinates by removing the padding; callers have already
            // added the scroll offsets.
            System.Windows.Point point = new System.Windows.Point(p.X - Padding.Left, p.Y - Padding.Top);
            System.Windows.Point tempPoint;
            int block = 0;
            double width = GetAreaWidth();
            /* Check if the mouse point is outside of the text area, if so return null */
            if (point.X >= width)
            {
                return result;
            }

            if (_textBlocks != null)
            {
                // Blocks are stacked edge to edge by TextChanged, so the vertical band test picks
                // the line under the point, and the index within it comes from hit-testing the X
                // coordinate.
                foreach (TextBlockExtentions current in _textBlocks)
                {
                    tempPoint = new System.Windows.Point((double)current.Text.GetValue(System.Windows.Controls.Canvas.LeftProperty), (double)current.Text.GetValue(System.Windows.Controls.Canvas.TopProperty));
                    if (point.Y >= tempPoint.Y && point.Y < tempPoint.Y + current.Text.ActualHeight)
                    {
                        tempPosition = _textHelper.GetPositionInString(current.Text.Text, point);
                        result = new TextPosition(new System.Windows.Point(tempPosition.Position.X, tempPoint.Y), tempPosition.Index);
                        result.Block = block;
                    }
                    block++;
                }
            }

            // A point below every line, or any point when the text is empty, puts the cursor at
            // the end of the last line, found by hit-testing at that line's full measured width.
            if (result == null || _textLength == 0)
            {
                t = _textBlocks[_textBlocks.Count - 1];
                tempPoint = new System.Windows.Point((double)t.Text.GetValue(System.Windows.Controls.Canvas.LeftProperty), (double)t.Text.GetValue(System.Windows.Controls.Canvas.TopProperty));
                tempPosition = _textHelper.GetPositionInString(t.Text.Text, new System.Windows.Point(_textHelper.MeasureText(t.Text.Text), 0));
                result = new TextPosition(new System.Windows.Point(tempPosition.Position.X, tempPoint.Y), tempPosition.Index);
                result.Block = _textBlocks.Count - 1;
            }
            return result;
        }

        /// <summary>
        /// Sizes background and border to the control, places the ScrollViewer one pixel inside
        /// them, then re-lays out the current text so wrapping follows the new width; OnSizeChanged
        /// and TextStyleChanged call it.
        /// </summary>
        protected override void UpdateVisualState()
        {
            if (ElementRoot != null)
            {
                ElementBackground.Width = Width;
                ElementBackground.Height = Height;
                ElementBorder.Width = Width;
                ElementBorder.Height = Height;

                ElementContainer.SetValue(Canvas.LeftProperty, 1.0d);
                ElementContainer.SetValue(Canvas.TopProperty, 1.0d);
                ElementContainer.Height = this.Height - 2;
                ElementContainer.Width = this.Width - 2;

                TextChanged(ConcatenateTextBlocks());
            }

            base.UpdateVisualState();
        }

        /// <summary>
        /// Width available for text: with the default width of 200, padding of 2 left and 1 right
        /// and a 24-pixel scrollbar, this is 200 - 3 - 24 = 173.
        /// </summary>
        private double GetAreaWidth()
        {
            return Width - (Padding.Left + Padding.Right) - _scrollBarWidth;
        }

        /// <summary>
        /// Rebuilds the line blocks from a full string: each '\n'-separated paragraph becomes one
        /// block, or several when SplitText wraps it, placed at a running top offset. The character
        /// offset advances by each piece's length only, and the paragraph counter advances once per
        /// paragraph, so wrapped pieces share a paragraph number. Cursor and selection fields are
        /// left as they are.
        /// </summary>
        private void TextChanged(string newText)
        {
            string[] paragraphs = newText.Split('\n');
            double offsetTop = 0d;
            int index = 0;
            int paragraphCount = 0;
            double width = GetAreaWidth();
            TextBlock textBlock;

            /* Clear any traces of textblocks that are still in the children canvas */
            for (int i = ElementChildren.Children.Count - 1; i >= 0; i--)
            {
                // Only TextBlocks are removed, so the highlight rectangles added in
                // OnApplyTemplate stay on the canvas.
                if (ElementChildren.Children[i] is TextBlock)
                {
                    ElementChildren.Children.RemoveAt(i);
                }
            }
            
            if (_textBlocks != null)
            {
                _textBlocks.Clear();
            }
            else
            {
                _textBlocks = new List<TextBlockExtentions>();
            }

            _textLength = newText.Length;
            List<string> l;

            for (int i = 0; i < paragraphs.Length; i++)
            {
                // The paragraph is first built as one block to measure it; when it is too wide
                // that block is discarded and replaced by one block per wrapped piece.
                textBlock = CreateTextBlock(paragraphs[i], offsetTop);
                if (_textHelper.MeasureText(textBlock.Text) > width)
                {
                    l = _textHelper.SplitText(textBlock.Text, width);
                    for (int j = 0; j < l.Count; j++)
                    {
                        textBlock = CreateTextBlock(l[j], offsetTop);
                        ElementChildren.Children.Add(textBlock);
                        _textBlocks.Add(new TextBlockExtentions(textBlock, index, paragraphCount));
                        // ActualHeight is already valid here because CreateTextBlock measures and
                        // arranges each block before it joins the canvas.
                        offsetTop += textBlock.ActualHeight;
                        index += l[j].Length;
                    }
                    paragraphCount++;
                }
                else
                {
                    ElementChildren.Children.Add(textBlock);
                    _textBlocks.Add(new TextBlockExtentions(textBlock, index, paragraphCount));
                    offsetTop += textBlock.ActualHeight;
                    index += paragraphs[i].Length;
                    paragraphCount++;
                }
            }
            // Updates the canvas height so the ScrollViewer's scroll range matches the new text.
            RecalculateSize();
        }

        /// <summary>
        /// Finds the lowest bottom edge among the TextBlocks on the canvas and sets the canvas
        /// height to it, which gives the ScrollViewer its vertical extent.
        /// </summary>
        private void RecalculateSize()
        {
            System.Windows.Point p;
            p = new System.Windows.Point(0, 0);
            TextBlock textBlock;
            foreach (var item in ElementChildren.Children)
            {
                if (item is TextBlock)
                {
                    textBlock = (TextBlock)item;
                    if ((double)textBlock.GetValue(Canvas.LeftProperty) + textBlock.ActualWidth > p.X)
                    {
                        p.X = (double)textBlock.GetValue(Canvas.LeftProperty) + textBlock.ActualWidth;
                    }
                    if ((double)textBlock.GetValue(Canvas.TopProperty) + textBlock.ActualHeight > p.Y)
                    {
                        p.Y = (double)textBlock.GetValue(Canvas.TopProperty) + textBlock.ActualHeight;
                    }
                }
            }
            ElementChildren.Height = p.Y;
        }

        /// <summary>
        /// Copies font, size and colour from ElementTemplate rather than from the fields, so
        /// TextStyleChanged has to push the style into the template first. Measuring with unlimited
        /// size and arranging at the desired size makes ActualWidth and ActualHeight usable before
        /// the block is in the visual tree.
        /// </summary>
        private TextBlock CreateTextBlock(string s, double y)
        {
            TextBlock textBlock = new TextBlock();
            double width = GetAreaWidth();
            textBlock.SetValue(Canvas.LeftProperty, 0.0d);
            textBlock.SetValue(Canvas.TopProperty, y);
            if (width > 0)
            {
                textBlock.Width = width;
            }

            textBlock.FontFamily = new FontFamily(ElementTemplate.FontFamily.Source);
            textBlock.FontSize = ElementTemplate.FontSize;
            textBlock.Foreground = ElementTemplate.Foreground;
            textBlock.Cursor = Cursors.IBeam;
            textBlock.Text = s;
            textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            textBlock.Arrange(new Rect(textBlock.DesiredSize));
            return textBlock;
        }

        /// <summary>
        /// Inverse of TextChanged: joins the blocks and appends '\n' only where the next block
        /// starts a new paragraph, so wrapped pieces join without a break; blocks with paragraphs
        /// 0, 0, 1 give "piece1" + "piece2" + "\n" + "piece3".
        /// </summary>
        private string ConcatenateTextBlocks()
        {
            StringBuilder builder = new StringBuilder();
            int lastParagraph = 0;
            if (_textBlocks != null)
            {
                for (int i = 0; i < _textBlocks.Count; i++)
                {
                    builder.Append(_textBlocks[i].Text.Text);
                    if (i < _textBlocks.Count - 1)
                    {
                        if (_textBlocks[i + 1].Paragraph != lastParagraph)
                        {
                            lastParagraph = _textBlocks[i + 1].Paragraph;
                            builder.Append("\n");
                        }
                    }
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Pushes the font fields into ElementTemplate and refreshes the helper before re-laying
        /// out, because wrapping and measuring depend on the helper's measurements; the current
        /// text is read from the old blocks before TextChanged clears them.
        /// </summary>
        private void TextStyleChanged()
        {
            if (ElementRoot != null)
            {
                ElementTemplate.FontFamily = new FontFamily(_fontFamily);
                ElementTemplate.FontSize = _fontSize;
                ElementTemplate.Foreground = _foreground;
                _textHelper.Update(ElementTemplate);
                TextChanged(this.Text);
                UpdateCursor();
                UpdateVisualState();
            }
        }

        /// <summary>
        /// Turns a full index into _cursorIndex by walking the blocks; each block spans its own
        /// length plus one when the next block starts a new paragraph, so the '\n' belongs to the
        /// end of the line before it. For "ab\ncd" block 0 spans [0,3) and block 1 spans [3,5),
        /// with index 5, the text length, also going to the last block; index 2 gives block 0 index
        /// 2, and index 5 gives block 1 index 2. An index that matches no block leaves the cursor
        /// unchanged but still redraws it.
        /// </summary>
        private void SetIndex(int index, bool updateSelection)
        {
            int fullIndex = 0;
            int nextFullIndex;
            int paragraphAdd = 0;
            int paragraphCount = 0;
            for (int i = 0; i < _textBlocks.Count; i++)
            {
                paragraphAdd = 0;

                if (i < _textBlocks.Count - 1)
                {
                    if (_textBlocks[i + 1].Paragraph != paragraphCount)
                    {
                        paragraphCount = _textBlocks[i + 1].Paragraph;
                        paragraphAdd = 1;
                    }

                }


                nextFullIndex = fullIndex + _textBlocks[i].Text.Text.Length + paragraphAdd;

                if ((index >= fullIndex && index < nextFullIndex) || 
                    (_textLength == index && i == _textBlocks.Count - 1)) //this is the last index in the last text block
                {
                    _cursorIndex.Block = i;
                    _cursorIndex.Index = index - fullIndex;
                    // The pixel X is the measured width of the block's text before the cursor, and
                    // Y is the block's top.
                    _cursorIndex.Position = new System.Windows.Point(
                        _textHelper.MeasureText(_textBlocks[i].Text.Text.Substring(0, _cursorIndex.Index)),
                        (double)_textBlocks[i].Text.GetValue(Canvas.TopProperty));
                    // With false the selection fields are left as they are, which SelectAll uses
                    // before setting its own selection.
                    if (updateSelection)
                    {
                        _selectionStart = new TextPosition(_cursorIndex);
                        _selectionEnd = new TextPosition(_cursorIndex);
                        _selectionLength = 0;
                        UpdateHiddenSelection(0, 0);
                    }
                    break;
                }
                else
                {
                    fullIndex = nextFullIndex;
                }
            }
            UpdateCursor();
        }

        /// <summary>
        /// Draws the cursor as a one-pixel-wide black rectangle of the given height.
        /// </summary>
        private void SetCursor(double left, double top, double height)
        {
            ElementCursor.SetValue(Canvas.LeftProperty, left);
            ElementCursor.SetValue(Canvas.TopProperty, top);
            ElementCursor.Width = 1;
            ElementCursor.Height = height;
            ElementCursor.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0, 0, 0));
            ElementCursor.Cursor = System.Windows.Input.Cursors.IBeam;
        }

        /// <summary>
        /// Places the cursor, then recomputes the highlight: all three rectangles are collapsed
        /// first and shown again only for a non-empty selection. Within one block only the start
        /// rectangle is used, spanning from start X to end X; across blocks the start rectangle
        /// runs to the end of the first line, the end rectangle from the last line's left edge to
        /// the end X, and the body covers the whole area width for the lines in between.
        /// </summary>
        private void UpdateCursor()
        {
            System.Windows.Point[] p = new System.Windows.Point[3];
            System.Windows.Point[] s = new System.Windows.Point[3];
            
            SetCursor(_cursorIndex.Position.X, _cursorIndex.Position.Y, _textHelper.LineHeight);

            // The highlight rectangles exist only after OnApplyTemplate, so before that only the
            // cursor is placed.
            if (_hilightStart != null)
            {
                _hilightStart.Visibility = Visibility.Collapsed;
                _hilightBody.Visibility = Visibility.Collapsed;
                _hilightEnd.Visibility = Visibility.Collapsed;

                if (_selectionStart.Block != _selectionEnd.Block ||
                    _selectionStart.Index != _selectionEnd.Index)
                {

                    if (_selectionStart.Block != _selectionEnd.Block)
                    {
                        p[0] = new System.Windows.Point(_selectionStart.Position.X, _selectionStart.Position.Y);
                        s[0] = new System.Windows.Point(
                            _textBlocks[_selectionStart.Block].Text.ActualWidth - _selectionStart.Position.X,
                            _textBlocks[_selectionStart.Block].Text.ActualHeight + 1);

                        p[2] = new System.Windows.Point(
                            (double)_textBlocks[_selectionEnd.Block].Text.GetValue(Canvas.LeftProperty),
                            (double)_textBlocks[_selectionEnd.Block].Text.GetValue(Canvas.TopProperty));
                        s[2] = new System.Windows.Point(_selectionEnd.Position.X, _textBlocks[_selectionEnd.Block].Text.ActualHeight);

                        // An empty last line would give a zero-width end rectangle, so it gets the
                        // width of a space and the line height to show that the selection reaches
                        // it.
                        if (_textBlocks[_selectionEnd.Block].Text.Text.Length == 0)
                        {
                            s[2].X = _textHelper.Characters[' '].X;
                            s[2].Y = _textHelper.LineHeight;
                        }

                        _hilightStart.Visibility = Visibility.Visible;
                        _hilightEnd.Visibility = Visibility.Visible;

                        // The body is needed only when at least one whole line lies between the
                        // first and the last selected line; its height runs from the bottom of the
                        // first line to the top of the last plus one pixel.
                        if (_selectionEnd.Block - _selectionStart.Block > 1)
                        {
                            p[1] = new System.Windows.Point(
                                0,
                                _selectionStart.Position.Y + _textBlocks[_selectionStart.Block].Text.ActualHeight);
                            s[1] = new System.Windows.Point(
                                GetAreaWidth(),
                                (p[2].Y - (p[1].Y)) + 1);
                            _hilightBody.Visibility = Visibility.Visible;
                        }
                    }
                    else
                    {
                        p[0] = new System.Windows.Point(_selectionStart.Position.X, _selectionStart.Position.Y);
                        s[0] = new System.Windows.Point(
                            _selectionEnd.Position.X - _selectionStart.Position.X,
                            _textBlocks[_selectionStart.Block].Text.ActualHeight + 1);
                        _hilightStart.Visibility = Visibility.Visible;
                    }

                    // The start rectangle is shifted right one pixel and narrowed by one, so its
                    // right edge stays where the measured sizes put it.
                    _hilightStart.SetValue(Canvas.LeftProperty, p[0].X + 1);
                    _hilightStart.SetValue(Canvas.TopProperty, p[0].Y);
                    _hilightStart.Width = s[0].X - 1;
                    _hilightStart.Height = s[0].Y;

                    // When no body is needed p[1] and s[1] are still zero points, so the collapsed
                    // body gets zero size.
                    _hilightBody.SetValue(Canvas.LeftProperty, p[1].X); ;
                    _hilightBody.SetValue(Canvas.TopProperty, p[1].Y);
                    _hilightBody.Width = s[1].X;
                    _hilightBody.Height = s[1].Y;

                    _hilightEnd.SetValue(Canvas.LeftProperty, p[2].X);
                    _hilightEnd.SetValue(Canvas.TopProperty, p[2].Y);
                    _hilightEnd.Width = s[2].X;
                    _hilightEnd.Height = s[2].Y;
                }
            }
        }

        /// <summary>
        /// When the bottom of the cursor line is at or below the viewport bottom, scrolls so it
        /// sits at the bottom; when the line top is above the viewport, scrolls so it sits at the
        /// top. With a line height of 16, a viewport of 100, offset 0 and cursor Y 90, 106 &gt;=
        /// 100 so the offset becomes 6.
        /// </summary>
        private void ScrollIntoPosition()
        {
            //check to see if the new index is outside the visible view
            //if so adjust the scroll to match
            if (_cursorIndex.Position.Y + _textHelper.LineHeight >= ElementContainer.VerticalOffset + ElementContainer.ViewportHeight)
            {
                ElementContainer.ScrollToVerticalOffset(_cursorIndex.Position.Y + _textHelper.LineHeight - ElementContainer.ViewportHeight);
            }
            else if (_cursorIndex.Position.Y < ElementContainer.VerticalOffset)
            {
                ElementContainer.ScrollToVerticalOffset(_cursorIndex.Position.Y);
            }
        }

        /// <summary>
        /// Builds a TextPosition for a character index in a block by measuring the text width up to
        /// that index and hit-testing that width back, so the index and X come from the helper's
        /// hit test; Y is the block's top.
        /// </summary>
        private TextPosition GetTextPosition(int block, int index)
        {
            TextPosition result = null;
            System.Windows.Point blockPoint = new System.Windows.Point(
                (double)_textBlocks[block].Text.GetValue(Canvas.LeftProperty),
                (double)_textBlocks[block].Text.GetValue(Canvas.TopProperty));
            TextPosition tempPosition = _textHelper.GetPositionInString(
                _textBlocks[block].Text.Text,
                new System.Windows.Point(_textHelper.MeasureText(_textBlocks[block].Text.Text, index), 0));
            result = new TextPosition(new System.Windows.Point(tempPosition.Position.X, blockPoint.Y), tempPosition.Index);
            result.Block = block;

            return result;
        }

        /// <summary>
        /// Copies the values into the existing selection objects instead of keeping the given
        /// references, so later changes to an argument such as _cursorIndex do not move the
        /// selection. The length is the difference of full indices, and a reversed pair gives a
        /// negative length and an empty hidden TextBox.
        /// </summary>
        private void SetSelection(TextPosition start, TextPosition end)
        {
            int full_index_start = GetFullIndex(start);
            int full_index_stop = GetFullIndex(end);
            _selectionStart.Block = start.Block;
            _selectionStart.Index = start.Index;
            _selectionStart.Position = new System.Windows.Point(start.Position.X, start.Position.Y);
            _selectionEnd.Block = end.Block;
            _selectionEnd.Index = end.Index;
            _selectionEnd.Position = new System.Windows.Point(end.Position.X, end.Position.Y);
            _selectionLength = full_index_stop - full_index_start;
            UpdateHiddenSelection(full_index_start, full_index_stop - full_index_start);
        }

        #region Overridden Methods
        /// <summary>
        /// Resolves the template parts, sets the padding and applies the text style, which lays out
        /// the empty current text, before laying out any text assigned earlier; the highlight
        /// rectangles are created last, and UpdateCursor skips highlighting until they exist.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            ElementCursorBlink = GetTemplateChild(ElementCursorBlinkName) as System.Windows.Media.Animation.Storyboard;
            ElementContainer = GetTemplateChild(ElementContainerName) as System.Windows.Controls.ScrollViewer;
            ElementChildren = GetTemplateChild(ElementChildrenName) as System.Windows.Controls.Canvas;
            ElementBackground = GetTemplateChild(ElementBackgroundName) as System.Windows.Shapes.Rectangle;
            ElementBorder = GetTemplateChild(ElementBorderName) as System.Windows.Shapes.Rectangle;
            ElementHidden = GetTemplateChild(ElementHiddenName) as System.Windows.Controls.TextBox;
            ElementTemplate = GetTemplateChild(ElementTemplateName) as System.Windows.Controls.TextBlock;
            ElementTimer = GetTemplateChild(ElementTimerName) as System.Windows.Media.Animation.Storyboard;
            ElementCursor = GetTemplateChild(ElementCursorName) as System.Windows.Shapes.Rectangle;

            // Left padding 2 and 1 elsewhere; GetAreaWidth and GetCursorPosition subtract it.
            Padding = new System.Windows.Thickness(2, 1, 1, 1);

            TextStyleChanged();
            TextChanged(_initialText);

            /* this prevents the mouse over the text from changing shape */
            ElementChildren.Cursor = System.Windows.Input.Cursors.IBeam;

            /* using the timer to scroll the contents has to be done because
             * scrollview seemingly can't be triggered to recalculate the 
             * viewable range during mouse events */
            ElementTimer.Completed += Timer_Completed;

            // Characters typed while the hidden TextBox has focus arrive through this handler.
            ElementHidden.TextChanged += Hidden_TextChanged;

            // Added to the text canvas so they scroll with the text; TextChanged removes only
            // TextBlocks, so they survive re-layouts.
            _hilightStart = new Rectangle();
            _hilightBody = new Rectangle();
            _hilightEnd = new Rectangle();

            _hilightStart.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 200, 200, 240));
            _hilightBody.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 200, 200, 240));
            _hilightEnd.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 200, 200, 240));

            ElementChildren.Children.Add(_hilightStart);
            ElementChildren.Children.Add(_hilightBody);
            ElementChildren.Children.Add(_hilightEnd);
        }

        /// <summary>
        /// A resize changes the wrap width, so the text is laid out again.
        /// </summary>
        protected override void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateVisualState();
        }

        /// <summary>
        /// Left empty; focus changes are handled in the IsFocused setter.
        /// </summary>
        protected override void FocusedPropertyChanged(bool value)
        {
        }

        /// <summary>
        /// Text in the hidden box with no selection there means the user typed, either into an
        /// empty box or over the mirrored selection, so it is inserted over this control's
        /// selection and the box is emptied. The mirrored selection itself is ignored because it is
        /// fully selected, and emptying the box raises the event again with empty text, which is
        /// also ignored.
        /// </summary>
        private void Hidden_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (ElementHidden.Text.Length > 0 && ElementHidden.SelectionLength == 0)
            {
                InsertText(ElementHidden.Text);
                ElementHidden.Text = "";
            }
        }

        /// <summary>
        /// Does nothing when disabled or for Tab; otherwise handles editing and arrow keys only
        /// while focused. End and Home are accepted but do nothing, other keys are marked
        /// unhandled, and printable characters arrive through the hidden TextBox instead.
        /// </summary>
        protected override void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (!IsEnabled || e.Key == Key.Tab)
            {
                return;
            }

            if (IsFocused)
            {
                switch (e.Key)
                {
                    case Key.End:
                    case Key.Home:
                        break;
                    case Key.Back:
                        Delete(false);
                        break;
                    case Key.Delete:
                        Delete(true);
                        break;
                    case Key.Up:
                        CursorUp();
                        break;
                    case Key.Down:
                        CursorDown();
                        break;
                    case Key.Left:
                        CursorLeft();
                        break;
                    case Key.Right:
                        CursorRight();
                        break;
                    case Key.Enter:
                        NewLine();
                        break;
                    default:
                        e.Handled = false;
                        break;
                }
            }
        }

        /// <summary>
        /// Handles presses left of the scrollbar strip only. If fewer than 10 timer ticks have
        /// passed since the previous press, the word under the pointer in that line is selected;
        /// otherwise the cursor moves to the pointer, the selection is cleared and a drag begins.
        /// The tick counter is reset either way. Scroll offsets are added because GetCursorPosition
        /// works in canvas coordinates.
        /// </summary>
        protected override void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsEnabled) { return; }

            base.OnMouseDown(sender, e);
            System.Windows.Point p = e.GetPosition(sender as UIElement);

            /* There are main 4 parts to the TextArea to watch out for */
            /* Textblock area (which could be several lines tall), Vertical Scroll bar, Horizontal scroll bar, opt corner between the scrollbars */
            if (p.X < Width - _scrollBarWidth)
            {
                /* If the mouse is pressed down near the last double click, select the 'word' under the mouse */
                if (_ticksSinceLastMouseDown < 10)
                {
                    TextPosition start, stop;
                    int selectionStart, selectionLength;
                    TextPosition position = GetCursorPosition(new System.Windows.Point(p.X + ElementContainer.HorizontalOffset, p.Y + ElementContainer.VerticalOffset));
                    if (position != null)
                    {
                        _textHelper.GetWordAtIndex(_textBlocks[position.Block].Text.Text, position.Index, 
                            out selectionStart, out selectionLength);
                        start = GetTextPosition(position.Block, selectionStart);
                        stop = GetTextPosition(position.Block, selectionStart + selectionLength);
                        SetSelection(start, stop);
                        UpdateCursor();
                    }
                }
                else
                {
                    TextPosition position = GetCursorPosition(new System.Windows.Point(p.X + ElementContainer.HorizontalOffset, p.Y + ElementContainer.VerticalOffset));
                    if (position != null)
                    {
                        // Clearing after moving the cursor makes the press point the drag anchor.
                        _cursorIndex = position;
                        ClearSelection();
                        UpdateCursor();
                        _mouseDown = true;
                        // Focus goes to the hidden TextBox so that typing after a click is
                        // inserted at the new cursor.
                        ElementHidden.Focus();
                        UpdateCursor();
                        ShowCursor();
                    }
                }
                _ticksSinceLastMouseDown = 0;
            }
        }

        /// <summary>
        /// Ends any drag started in OnMouseDown.
        /// </summary>
        protected override void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!IsEnabled) { return; }

            _mouseDown = false;
        }

        /// <summary>
        /// While the button is down, the cursor follows the pointer and the selection spans from
        /// the drag anchor to it, passed to SetSelection in text order; with the anchor at full
        /// index 5 and the pointer at 2, the selection is (cursor, anchor) with length 3.
        /// </summary>
        protected override void OnMouseMove(object sender, MouseEventArgs e)
        {
            base.OnMouseMove(sender, e);

            if (!IsEnabled) { return; }
            if (_mouseDown)
            {
                TextPosition position;
                System.Windows.Point p = e.GetPosition(sender as UIElement);
                position = GetCursorPosition(new System.Windows.Point(p.X + ElementContainer.HorizontalOffset, p.Y + ElementContainer.VerticalOffset));
                if (position != null)
                {
                    _cursorIndex = position;
                    int ds = GetFullIndex(_dragBegin);
                    int ms = GetFullIndex(_cursorIndex);
                    if (ms > ds)
                    {
                        SetSelection(_dragBegin, _cursorIndex);
                        _selectionLength = ms - ds;
                    }
                    else
                    {
                        SetSelection(_cursorIndex, _dragBegin);
                        // Same as the anchor's full index minus the cursor's, since the selection
                        // end is now the anchor.
                        _selectionLength = GetFullIndex(_selectionEnd) - ms;
                    }
                    UpdateCursor();
                }
            }
        }

        /// <summary>
        /// Each completion adds a tick and restarts the storyboard, so it works as a repeating
        /// timer; above 1024 the count drops to 512, still far over the double-click threshold of
        /// 10, so it cannot overflow.
        /// </summary>
        protected void Timer_Completed(object sender, EventArgs e)
        {
            /* need to increase the tick so know if an event was fired recently or not */
            _ticksSinceLastMouseDown++;
            /* block to stop the number getting too high */
            if (_ticksSinceLastMouseDown > 1024)
            {
                _ticksSinceLastMouseDown = 512;
            }
            ElementTimer.Begin();
        }
        #endregion
    }
}
