/*
 * Tests how lucky-number matching scopes its extra conditions. Passes adds the AAAA rule to every
 * options object, and each test phone ends in four equal digits, so only the option under test
 * decides the outcome.
 */
using System.Collections.Generic;
using Xunit;

namespace NumCube.Tests
{
    public class NiceNumberRuleTests
    {
        /// <summary>
        /// Adds to options.Rules, so each options object is meant for a single call.
        /// </summary>
        private static bool Passes(string phone, LuckyNumberOptions options)
        {
            options.Rules.Add("AAAA");
            string rule;
            return NiceNumberEngine.Match(phone, options, out rule);
        }

        [Fact]
        public void ContainedTextCountsOnlyWithinItsScope()
        {
            // 520 sits inside 13852016666 but not in its last four, 6666; the last six, 016666, do
            // contain 16.
            Assert.True(Passes("13852016666", new LuckyNumberOptions { ContainsText = "520", ContainsScope = NiceScope.WholeNumber }));
            Assert.False(Passes("13852016666", new LuckyNumberOptions { ContainsText = "520", ContainsScope = NiceScope.Tail4 }));
            Assert.True(Passes("13852016666", new LuckyNumberOptions { ContainsText = "16", ContainsScope = NiceScope.Tail6 }));
        }

        [Fact]
        public void ExcludedDigitsCountOnlyWithinTheirScope()
        {
            var tail = new LuckyNumberOptions { ExcludedScope = NiceScope.Tail4 };
            tail.ExcludedDigits.Add('4');
            // The last four, 6666, contain no 4, while the whole number does.
            Assert.True(Passes("13840016666", tail));
            var whole = new LuckyNumberOptions { ExcludedScope = NiceScope.WholeNumber };
            whole.ExcludedDigits.Add('4');
            Assert.False(Passes("13840016666", whole));
        }

        [Fact]
        public void RequiredDigitMustAppearAtLeastTheGivenNumberOfTimes()
        {
            // 13888016666 has three 8s: count 3 passes, 4 fails, and the last four contain none.
            Assert.True(Passes("13888016666", new LuckyNumberOptions { RequiredDigit = '8', RequiredDigitCount = 3, RequiredScope = NiceScope.WholeNumber }));
            Assert.False(Passes("13888016666", new LuckyNumberOptions { RequiredDigit = '8', RequiredDigitCount = 4, RequiredScope = NiceScope.WholeNumber }));
            Assert.False(Passes("13888016666", new LuckyNumberOptions { RequiredDigit = '8', RequiredDigitCount = 1, RequiredScope = NiceScope.Tail4 }));
        }

        [Fact]
        public void LuckyDigitMustBeInTheLastFour()
        {
            // The last four, 0000, hold no lucky digit even though 6666 comes earlier; ending in
            // 9999 passes.
            Assert.False(Passes("13866660000", new LuckyNumberOptions { RequireLuckyDigit = true }));
            Assert.True(Passes("13866660000", new LuckyNumberOptions()));
            Assert.True(Passes("13800009999", new LuckyNumberOptions { RequireLuckyDigit = true }));
        }
    }
}
