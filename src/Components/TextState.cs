/*
 * Holds a fixed snapshot of text plus selection start and length, the kind of entry History
 * stores; nothing changes the values after construction.
 */
namespace Liquid.Components
{
    public class TextState
    {
        private int _selectionStart;
        private int _selectionLength;
        private string _text;

        public int SelectionStart
        {
            get { return _selectionStart; }
        }

        public int SelectionLength
        {
            get { return _selectionLength; }
        }

        public string Text
        {
            get { return _text; }
        }

        public TextState(int selectionStart, int selectionLength, string text)
        {
            _selectionStart = selectionStart;
            _selectionLength = selectionLength;
            _text = text;
        }
    }
}
