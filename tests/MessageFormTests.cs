/*
 * Checks that a MessageForm shown modally returns the DialogResult of the button pressed. A
 * WinForms timer on the same thread fires inside ShowDialog's loop and clicks the matching button,
 * as a user would. The constructor first sets the cache entries the form needs.
 */
using System;
using System.Windows.Forms;
using Xunit;

public class MessageFormTests
{
    public MessageFormTests()
    {
        HiddenStrings.Set(1424433952, "ResourceStrings");
        HiddenStrings.SetOwnDigits(1424435971);
    }

    [Fact]
    public void OkDialogReturnsOk()
    {
        Assert.Equal(DialogResult.OK, ShowAndPress(MessageBoxButtons.OK, DialogResult.OK));
    }

    [Fact]
    public void YesNoDialogReturnsTheButtonPressed()
    {
        Assert.Equal(DialogResult.Yes, ShowAndPress(MessageBoxButtons.YesNo, DialogResult.Yes));
        Assert.Equal(DialogResult.No, ShowAndPress(MessageBoxButtons.YesNo, DialogResult.No));
    }

    private static DialogResult ShowAndPress(MessageBoxButtons buttons, DialogResult press)
    {
        using (MessageForm form = new MessageForm("message", "title", buttons))
        using (Timer timer = new Timer { Interval = 100 })
        {
            // Fires once, 100 ms after the dialog's loop starts; stopping the timer first prevents
            // a second click. If no button carries the wanted result, the form is simply closed,
            // so ShowDialog returns Cancel and the assertion fails.
            timer.Tick += delegate
            {
                timer.Stop();
                foreach (Control control in form.Controls)
                {
                    // Buttons are found by the DialogResult that CreateButton sets, not by their
                    // caption.
                    if (control is Button button && button.DialogResult == press)
                    {
                        button.PerformClick();
                        return;
                    }
                }
                form.Close();
            };
            timer.Start();
            return form.ShowDialog();
        }
    }
}
