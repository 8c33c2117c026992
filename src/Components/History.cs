/*
 * Keeps a linear undo history of text states with a cursor on the current one; Add discards any
 * states past the cursor, and Undo and Redo move the cursor one step.
 */
using System.Collections.Generic;

namespace Liquid.Components
{
    public class History
    {
        private List<TextState> _states = new List<TextState>();
        private int _current = -1;

        public void Add(TextState state)
        {
            /* an add after an undo drops the states that redo could have reached */
            _states.RemoveRange(_current + 1, _states.Count - (_current + 1));
            _states.Add(state);
            _current = _states.Count - 1;
        }

        public TextState Undo()
        {
            // Undo never moves before index 0, so with a single state it returns null.
            if (_current > 0)
            {
                _current--;
                return _states[_current];
            }

            return null;
        }

        public TextState Redo()
        {
            if (_current < _states.Count - 1)
            {
                _current++;
                return _states[_current];
            }

            return null;
        }
    }
}
