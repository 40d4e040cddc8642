/*
 * Checks the static helpers of Weather: a numeric code mapped to words and a sky kind from 0 to 7,
 * temperatures rounded to whole degrees, and the Celsius choice read from Store.Cfg. The shared
 * collection keeps the test that replaces Store.Cfg from racing other tests.
 */
using MultiDock;
using Xunit;

namespace MultiDock.Tests
{
    [Collection("Global state")]
    public class WeatherTests
    {
        [Theory]
        [InlineData(1, "Mostly clear", 0)]
        [InlineData(2, "Partly cloudy", 1)]
        [InlineData(3, "Cloudy", 2)]
        [InlineData(48, "Fog", 3)]
        [InlineData(57, "Freezing drizzle", 4)]
        [InlineData(65, "Heavy rain", 5)]
        [InlineData(82, "Heavy showers", 5)]
        [InlineData(77, "Snow", 6)]
        [InlineData(86, "Snow showers", 6)]
        [InlineData(99, "Thunderstorm, hail", 7)]
        [InlineData(60, "Weather", 2)]   // unknown codes get a neutral word and a cloudy sky
        public void CodeGivesWordsAndKind(int code, string words, int kind)
        {
            Assert.Equal(words, Weather.Describe(code));
            // Unknown code 60 gets kind 2, the same sky as Cloudy.
            Assert.Equal(kind, Weather.Kind(code));
        }

        /// <summary>
        /// Halves go to the even whole number (2.5 to 2, 3.5 to 4), and a negative value that
        /// rounds to zero prints as "0°".
        /// </summary>
        [Theory]
        [InlineData(2.5, "2°")]
        [InlineData(3.5, "4°")]
        [InlineData(-0.4, "0°")]   // no "-0°"
        [InlineData(-7.6, "-8°")]
        public void DegreesAreWholeNumbers(double t, string text)
        {
            Assert.Equal(text, Weather.Deg(t));
        }

        /// <summary>
        /// An explicit "C" or "F" wins; otherwise the country decides, compared without regard to
        /// case ("us" means Fahrenheit), and a missing country means Celsius.
        /// </summary>
        [Theory]
        [InlineData("C", "US", true)]    // the setting beats the country
        [InlineData("F", "DE", false)]
        [InlineData("", "us", false)]
        [InlineData(null, "LR", false)]
        [InlineData("", "TR", true)]
        [InlineData("", null, true)]     // no place yet
        public void UseCelsius(string unit, string country, bool celsius)
        {
            // Replaces the whole config, so only the two weather fields are set.
            Store.Cfg = new AppConfig { WeatherUnit = unit, WeatherCountry = country };

            Assert.Equal(celsius, Weather.UseCelsius);
        }
    }
}
