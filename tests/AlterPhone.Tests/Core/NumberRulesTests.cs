/*
 * Checks NumberRules. Clean strips spaces, punctuation, URI schemes, percent-encoding and
 * parameters to leave a dialable string. Rewrite applies the first "prefix => replacement" rule
 * that matches. Durations format both as a clock and as Russian talk time.
 */
using AlterPhone.Core.Models;

namespace AlterPhone.Tests.Core;

public class NumberRulesTests
{
    [Theory]
    [InlineData("+7 (495) 123-45-67", "+74951234567")]
    [InlineData(" tel:+7%20495;ext=1", "+7495")]
    [InlineData("callto:8%3B800", "8800")]
    [InlineData("SIP:100@pbx.example;transport=tcp", "100@pbx.example")]
    public void CleanMakesNumbersDialable(string input, string expected) => Assert.Equal(expected, NumberRules.Clean(input));

    [Theory]
    [InlineData("84951234567", "+74951234567")]
    [InlineData("810441234", "00441234")]
    [InlineData("5551234", "5551234")]
    public void RewriteTakesTheFirstMatchingRule(string number, string expected) =>
        Assert.Equal(expected, NumberRules.Rewrite(number, ["bad rule", " => 1", "810 => 00", "8=>+7", "81=>x"]));

    [Theory]
    [InlineData(59, "0:59", "59 с")]
    [InlineData(125, "2:05", "2 мин 5 с")]
    [InlineData(3725, "1:02:05", "1 ч 2 мин")]
    public void DurationsFormat(int seconds, string duration, string talk)
    {
        var t = TimeSpan.FromSeconds(seconds);
        Assert.Equal((duration, talk), (NumberRules.FormatDuration(t), NumberRules.FormatTalkTime(t)));
    }
}
