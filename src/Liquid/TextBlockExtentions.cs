/*
 * Pairs a TextBlock with two integers, an index and a paragraph number, as a plain mutable record
 * that the constructor fills and the properties read or replace.
 */
using System.Windows.Controls;

namespace Liquid
{
    public class TextBlockExtentions
    {
        private TextBlock _text;
        public TextBlock Text
        {
            get { return _text; }
            set { _text = value; }
        }
        private int _index;
        public int Index
        {
            get { return _index; }
            set { _index = value; }
        }

        public int Paragraph
        {
            get { return _paragraph; }
            set { _paragraph = value; }
        }
        private int _paragraph = -1;

        /// <summary>
        /// Arguments are stored as passed, with no checks, so a null text or negative numbers are
        /// kept as they are.
        /// </summary>
        public TextBlockExtentions(TextBlock text, int index, int paragraph)
        {
            _text = text;
            _index = index;
            _paragraph = paragraph;
        }

    }
}
