/*
 * Checks the undo and redo order of History over three added text states, and that adding a state
 * after an undo drops the states that could have been redone.
 */
using Liquid.Components;
using Xunit;

namespace Liquid.Tests
{
    public class HistoryTests
    {
        private static History Filled()
        {
            History history = new History();
            history.Add(new TextState(0, 0, ""));
            history.Add(new TextState(1, 0, "a"));
            history.Add(new TextState(2, 0, "ab"));
            return history;
        }

        [Fact]
        public void UndoGoesBackToTheFirstStateThenNull_RedoForwardThenNull()
        {
            History history = Filled();

            // Undo returns the state before the current one, so the first call gives "a" although
            // "ab" was added last.
            Assert.Equal("a", history.Undo().Text);
            Assert.Equal("", history.Undo().Text);
            Assert.Null(history.Undo());

            Assert.Equal("a", history.Redo().Text);
            TextState last = history.Redo();
            Assert.Equal("ab", last.Text);
            Assert.Equal(2, last.SelectionStart);
            Assert.Null(history.Redo());
        }

        [Fact]
        public void AddAfterUndoDropsTheRedo()
        {
            History history = Filled();

            history.Undo();
            // Added while "a" is current, so "ab" can no longer be redone.
            history.Add(new TextState(2, 0, "ac"));

            Assert.Null(history.Redo());
            Assert.Equal("a", history.Undo().Text);
            Assert.Equal("ac", history.Redo().Text);
        }
    }
}
