/*
 * Builds a fixed-size dialog that stays on top and shows an icon next to a message, with buttons
 * chosen from a MessageBoxButtons value. The shorter constructors chain into the full one,
 * supplying OK and a default icon name.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

internal sealed partial class MessageForm : Form
{

    public MessageForm(String message, String title) : this(message, title, MessageBoxButtons.OK) { }
    public MessageForm(String message, String title, MessageBoxButtons buttons) : this(message, title, StringDecoder.GetString(1424435971), buttons) { }

    public MessageForm(String message, String title, String icon, MessageBoxButtons buttons)
    {
        Label CLblMessage = new Label();
        PictureBox CImgIcon = new PictureBox();

        // Layout is suspended while the controls are positioned and resumed once at the end, so
        // the form is laid out a single time.
        SuspendLayout();

        CImgIcon.Image = (Image)LoadImage(icon);
        CImgIcon.Location = new Point(8, 8);
        CImgIcon.Size = new Size(48, 48);
        CImgIcon.TabStop = false;

        CLblMessage.Location = new Point(64, 24);
        CLblMessage.Size = new Size(310, 114);
        CLblMessage.Text = message;

        // Only OK and YesNo add buttons; any other MessageBoxButtons value leaves the dialog
        // without buttons.
        switch (buttons)
        {
            case MessageBoxButtons.OK:
                CreateOkButton();
                break;
            case MessageBoxButtons.YesNo:
                CreateYesNoButtons();
                break;
        }

        AutoScaleBaseSize = new Size(5, 13);
        ClientSize = new Size(388, 197);
        Controls.AddRange(new Control[] { CLblMessage, CImgIcon });
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Text = title;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;

        ResumeLayout(false);
    }

}
