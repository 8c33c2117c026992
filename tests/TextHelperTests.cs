/*
 * Checks TextHelper's measuring, line splitting, hit testing and word finding against a fixed
 * table: letters a to j are 10 wide, 'w' is 20 and a space is 4. Filling Characters beforehand
 * works because GetCharacter reads that table before measuring anything.
 */
using System.Windows;
using Liquid.Components;
using Xunit;

namespace Liquid.Tests
{
    public class TextHelperTests
    {
        // Every character the tests use is in the table, so nothing is measured by WPF.
        private static TextHelper Helper()
        {
            TextHelper helper = new TextHelper();
            foreach (char c in "abcdefghij")
            {
                helper.Characters[c] = new Point(10, 16);
            }
            helper.Characters['w'] = new Point(20, 16);
            helper.Characters[' '] = new Point(4, 16);
            return helper;
        }

        [Fact]
        public void MeasureTextWholeAndByCount()
        {
            TextHelper helper = Helper();

            // a, b, space, w, c, d give 10+10+4+20+10+10 = 64; the first four give 44, and a count
            // of zero adds nothing.
            Assert.Equal(64, helper.MeasureText("ab wcd"));
            Assert.Equal(44, helper.MeasureText("ab wcd", 4));
            Assert.Equal(0, helper.MeasureText("ab wcd", 0));
        }

        /// <summary>
        /// At 45, "abc " takes 34, 'd' reaches 44 and 'e' would make 54, so the line breaks after
        /// the space.
        /// </summary>
        [Theory]
        [InlineData("abc def ghi", 45)]
        [InlineData("ab abcdefghij cd", 35)]
        [InlineData("ab  cd wwww a", 30)]
        public void SplitTextKeepsLinesWithinTheWidthAndJoinsBack(string text, double width)
        {
            TextHelper helper = Helper();

            var lines = helper.SplitText(text, width);

            // Each case must produce more than one line, so a split really takes place.
            Assert.True(lines.Count > 1);
            Assert.Equal(text, string.Concat(lines));
            foreach (string line in lines)
            {
                // trailing spaces hang past the edge
                Assert.True(helper.MeasureText(line.TrimEnd(' ')) <= width, line);
            }
        }

        [Fact]
        public void SplitTextBreaksAtSpacesAndInsideLongWords()
        {
            TextHelper helper = Helper();

            Assert.Equal(new[] { "abc ", "def ", "ghi" }, helper.SplitText("abc def ghi", 45));
            // At 35, "ab " is 24, 'a' reaches 34 and 'b' would make 44, so the line breaks after
            // the space. Three letters (30) then fit on each line, and "j cd" is 10+4+10+10 = 34.
            Assert.Equal(new[] { "ab ", "abc", "def", "ghi", "j cd" }, helper.SplitText("ab abcdefghij cd", 35));
        }

        [Fact]
        public void GetPositionInStringTakesTheNearestBoundary()
        {
            TextHelper helper = Helper();

            // "awb": boundaries at 0, 10, 30, 40; the middle of 'w' is at 20
            TextPosition left = helper.GetPositionInString("awb", new Point(19, 7));
            TextPosition right = helper.GetPositionInString("awb", new Point(21, 7));
            TextPosition beyond = helper.GetPositionInString("awb", new Point(99, 7));

            Assert.Equal(1, left.Index);
            Assert.Equal(10, left.Position.X);
            Assert.Equal(2, right.Index);
            Assert.Equal(30, right.Position.X);
            Assert.Equal(3, beyond.Index);
            Assert.Equal(40, beyond.Position.X);
            // At -5 the point lies below half the first width, so the loop stops at index 0.
            Assert.Equal(0, helper.GetPositionInString("awb", new Point(-5, 0)).Index);
        }

        [Theory]
        [InlineData(5, 4, 6)]  // inside "hello2"
        [InlineData(10, 4, 6)] // at the end of "hello2"
        [InlineData(3, 3, 0)]  // on a space between spaces
        public void GetWordAtIndexFindsTheWord(int index, int expectedStart, int expectedLength)
        {
            int start, length;

            // Index 3 lies between two spaces, so neither loop moves and the length is 0; index 10
            // is the comma right after "hello2", which is found by scanning back.
            new TextHelper().GetWordAtIndex("ab  hello2, x", index, out start, out length);

            Assert.Equal(expectedStart, start);
            Assert.Equal(expectedLength, length);
        }
    }
}
