/*
 * Checks two Windows-side pieces. DpapiProtector must keep a mixed Latin and Cyrillic secret out
 * of its sealed text and return it unchanged. InputBox must show its placeholder label only while
 * its text is empty.
 */
using System.Windows.Forms;
using AlterPhone.Platform;
using AlterPhone.UI;

namespace AlterPhone.Tests.App;

public class PlatformTests
{
    [Fact]
    public void DpapiProtectorRoundTrips()
    {
        var p = new DpapiProtector();
        var sealedText = p.Protect("Secr3t:пароль");
        Assert.DoesNotContain("Secr3t", sealedText);
        Assert.Equal("Secr3t:пароль", p.Unprotect(sealedText));
    }

    [Fact]
    public void InputBoxShowsItsHintOnlyWhileEmpty()
    {
        using var form = new Form();
        var box = new InputBox { Placeholder = "Номер" };
        var other = new Button();
        form.Controls.Add(box);
        form.Controls.Add(other);
        form.Show();
        other.Focus();
        // Single() also fails the test if the box holds no Label or more than one.
        var hint = box.Controls.OfType<Label>().Single();
        Assert.True(hint.Visible);
        box.Text = "101";
        Assert.False(hint.Visible);
        box.Text = "";
        Assert.True(hint.Visible);
        Assert.Equal("Номер", hint.Text);
    }
}
