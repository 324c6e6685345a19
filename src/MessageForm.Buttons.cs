/*
 * Adds the dialog's buttons: CreateOkButton places one button and CreateYesNoButtons a pair, both
 * through CreateButton, whose DialogResult lets a click close a modal form with that result.
 * LoadImage fetches a named object from the resource manager for the resource culture.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed partial class MessageForm
{
    private static Object LoadImage(String name)
    {
        return ResourceStrings.GetResourceManager().GetObject(name, ResourceStrings.GetCulture());
    }

    private void CreateOkButton()
    {
        CreateButton(DialogResult.OK, 156);
    }

    private void CreateYesNoButtons()
    {
        CreateButton(DialogResult.Yes, 116);
        CreateButton(DialogResult.No, 196);
    }

    private void CreateButton(DialogResult result, Int32 left)
    {
        Button button = new Button();
        button.DialogResult = result;
        // With width 75 and a shared y of 160, OK spans x 156 to 231, while Yes spans 116 to 191
        // and No spans 196 to 271, leaving a 5-pixel gap.
        button.Location = new Point(left, 160);
        button.Size = new Size(75, 23);
        // The caption is the enum name, such as "OK", "Yes" or "No".
        button.Text = result.ToString();
        Controls.Add(button);
    }
}
