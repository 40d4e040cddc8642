using MultiDock;
using Xunit;

namespace MultiDock.Tests
{
    public class FocusTimerTests
    {
        [Fact]
        public void BareKeywordOffersA25MinuteTimer()
        {
            // as Spotlight's timer row: Parse, then Spoken for its title
            int secs;
            string label;
            Assert.True(FocusTimer.Parse("pomodoro", out secs, out label));

            Assert.Equal("Start a 25 minutes timer", "Start a " + FocusTimer.Spoken(secs) + " timer");
            Assert.Equal("", label);
        }

        [Theory]
        [InlineData("Timer 10", 600, "")]                // bare number after a keyword means minutes
        [InlineData("zamanlayıcı 10 dk", 600, "")]       // Turkish keyword and unit
        [InlineData("2h 30m", 9000, "")]
        [InlineData("1 sa 5 s", 3605, "")]
        [InlineData("25dk for reading", 1500, "Reading")]
        [InlineData("5 dk için çay", 300, "Çay")]
        [InlineData("focused 10 m", 600, "Focused")]     // "focused" is no "focus" keyword
        [InlineData("10 m chapter 3", 600, "Chapter 3")] // a unitless number without keyword stays in the label
        [InlineData("2 hours 30 minutes", 9000, "")]     // whole unit words, not their first letters
        [InlineData("90 saniye", 90, "")]                 // seconds, not "sa" (hours)
        [InlineData("45 min quick timer", 2700, "Quick timer")]
        public void PhraseGivesSecondsAndLabel(string query, int seconds, string label)
        {
            int secs;
            string lab;
            Assert.True(FocusTimer.Parse(query, out secs, out lab));

            Assert.Equal(seconds, secs);
            Assert.Equal(label, lab);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("5")]                 // a plain number is a calculation, not a timer
        [InlineData("timer 0")]
        [InlineData("focus group")]
        [InlineData("99999999999 min")]   // too big for int: skipped, not thrown
        public void NotATimer(string query)
        {
            int secs;
            string label;
            Assert.False(FocusTimer.Parse(query, out secs, out label));
        }

        [Theory]
        [InlineData(61, "1 minute 1 second")]
        [InlineData(3725, "1 hour 2 minutes")]   // seconds are dropped once hours show
        [InlineData(7200, "2 hours")]
        public void SpokenDuration(int seconds, string spoken)
        {
            Assert.Equal(spoken, FocusTimer.Spoken(seconds));
        }
    }
}
