/*
 * Tests the string and date helpers: TrimEndWithDots cuts a string to a length limit with trailing
 * dots, and GetYearQuarter formats a date as a short year and a quarter.
 */
using System;
using Jalvivik.Common;
using Xunit;

namespace Jalvivik.Tests
{
    // The console's history and family reports shorten long names with TrimEndWithDots.
    public class StringExtensionTests
    {
        [Fact]
        public void TrimEndWithDots_ShortensPastTheLimitAndKeepsShortValues()
        {
            // With a limit of 6, three characters are kept and three dots are added, so "abcdefgh"
            // becomes "abc...".
            Assert.Equal("abc...", "abcdefgh".TrimEndWithDots(6));
            Assert.Equal("abc", "abc".TrimEndWithDots(6));
            // A limit of 2 leaves no room past the dots, and the value comes back unchanged.
            Assert.Equal("abcdefgh", "abcdefgh".TrimEndWithDots(2));
        }

        [Fact]
        public void GetYearQuarter_GivesYearAndQuarter()
        {
            // May falls in months 4–6, so 2024-05-10 gives the two-digit year 24 and quarter 2.
            Assert.Equal("24.2", new DateTime(2024, 5, 10).GetYearQuarter());
            Assert.Equal("25.4", new DateTime(2025, 12, 31).GetYearQuarter());
        }
    }
}
