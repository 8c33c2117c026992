using System.Windows;

namespace Liquid.Components
{
    public class TextPosition
    {
        private int _block = 0;
        private int _index = 0;
        private Point _position = new Point(0, 0);

        /// <summary>
        /// The line, an index into the text blocks.
        /// </summary>
        public int Block
        {
            get { return _block; }
            set { _block = value; }
        }

        /// <summary>
        /// The character within the line.
        /// </summary>
        public int Index
        {
            get { return _index; }
            set { _index = value; }
        }

        /// <summary>
        /// Where the cursor stands.
        /// </summary>
        public Point Position
        {
            get { return _position; }
            set { _position = value; }
        }

        public TextPosition()
        {
        }

        public TextPosition(TextPosition other)
        {
            _block = other.Block;
            _index = other.Index;
            _position = other.Position;
        }

        public TextPosition(Point position, int index)
        {
            _position = position;
            _index = index;
        }
    }
}
