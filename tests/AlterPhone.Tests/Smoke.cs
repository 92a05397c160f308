namespace AlterPhone.Tests;

public class NumberRulesTests
{
    [Fact]
    public void CleanStripsFormatting() => Assert.Equal("+74951234567", AlterPhone.Core.Models.NumberRules.Clean("+7 (495) 123-45-67"));
}
