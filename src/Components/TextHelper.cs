using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Liquid.Components
{
    /// <summary>
    /// Measures text one character at a time. The font is kept as plain values and only MeasureCharacter measures, so the tests can load it without WPF.
    /// </summary>
    public class TextHelper
    {
        private Dictionary<char, Point> _characters = new Dictionary<char, Point>();
        private double _lineHeight = 0d;
        private string _fontFamily = "Arial";
        private double _fontSize = 14d;

        #region Properties
        /// <summary>
        /// Each character's width (X) and height (Y).
        /// </summary>
        public Dictionary<char, Point> Characters
        {
            get { return _characters; }
        }

        public double LineHeight
        {
            get { return _lineHeight; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Takes the font of the template and measures the characters anew.
        /// </summary>
        public void Update(TextBlock template)
        {
            _fontFamily = template.FontFamily.Source;
            _fontSize = template.FontSize;
            _characters.Clear();
            _lineHeight = GetCharacter(' ').Y;
        }

        public double MeasureText(string text)
        {
            return MeasureText(text, text.Length);
        }

        /// <summary>
        /// The width of the first count characters.
        /// </summary>
        public double MeasureText(string text, int count)
        {
            double width = 0d;

            for (int i = 0; i < count && i < text.Length; i++)
            {
                width += GetCharacter(text[i]).X;
            }

            return width;
        }

        /// <summary>
        /// Finds the character boundary nearest to p.X.
        /// </summary>
        public TextPosition GetPositionInString(string text, Point p)
        {
            double x = 0d;
            double width;
            int i;

            for (i = 0; i < text.Length; i++)
            {
                width = GetCharacter(text[i]).X;
                if (p.X < x + (width / 2))
                {
                    break;
                }
                x += width;
            }

            return new TextPosition(new Point(x, p.Y), i);
        }

        /// <summary>
        /// Breaks the text into lines no wider than width: after a space, or between characters in a word wider than width.
        /// A line's trailing spaces hang past the width; the lines joined give the text back.
        /// </summary>
        public List<string> SplitText(string text, double width)
        {
            List<string> lines = new List<string>();
            int lineStart = 0;
            int lastBreak = 0;
            double lineWidth = 0d;
            double charWidth;
            int breakAt;

            for (int i = 0; i < text.Length; i++)
            {
                charWidth = GetCharacter(text[i]).X;

                if (text[i] != ' ')
                {
                    while (i > lineStart && lineWidth + charWidth > width)
                    {
                        breakAt = (lastBreak > lineStart ? lastBreak : i);
                        lines.Add(text.Substring(lineStart, breakAt - lineStart));
                        lineStart = breakAt;
                        lineWidth = MeasureText(text.Substring(lineStart, i - lineStart));
                    }
                }
                else
                {
                    lastBreak = i + 1;
                }

                lineWidth += charWidth;
            }

            lines.Add(text.Substring(lineStart));
            return lines;
        }

        /// <summary>
        /// Finds the word (letters and digits) at index or ending at it.
        /// </summary>
        public void GetWordAtIndex(string text, int index, out int start, out int length)
        {
            int end = Math.Min(Math.Max(index, 0), text.Length);

            start = end;
            while (start > 0 && char.IsLetterOrDigit(text[start - 1]))
            {
                start--;
            }
            while (end < text.Length && char.IsLetterOrDigit(text[end]))
            {
                end++;
            }

            length = end - start;
        }

        private Point GetCharacter(char c)
        {
            if (!_characters.ContainsKey(c))
            {
                _characters.Add(c, MeasureCharacter(c));
            }

            return _characters[c];
        }

        private Point MeasureCharacter(char c)
        {
            FormattedText formatted = new FormattedText(c.ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily(_fontFamily), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), _fontSize, Brushes.Black, 1d);

            return new Point(formatted.WidthIncludingTrailingWhitespace, formatted.Height);
        }
        #endregion
    }
}
