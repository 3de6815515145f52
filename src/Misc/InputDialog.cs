/*
 * Builds a modal Windows Forms prompt with a label, one text box and OK and Cancel buttons. It
 * returns the dialog result and passes the edited text back through the ref parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace StickCloud.Misc
{
    class InputDialog
    {
        public static DialogResult Show(string title, string promptText, ref string value)
        {
            Form form = new Form();
            Label label = new Label();
            TextBox textBox = new TextBox();
            Button buttonOk = new Button();
            Button buttonCancel = new Button();

            form.Text = title;
            label.Text = promptText;
            textBox.Text = value;
            buttonOk.Text = "OK";
            buttonCancel.Text = "Cancel";
            buttonOk.DialogResult = DialogResult.OK;
            buttonCancel.DialogResult = DialogResult.Cancel;

            label.SetBounds(9, 14, 372, 13);
            textBox.SetBounds(12, 36, 372, 20);
            buttonOk.SetBounds(228, 72, 75, 23);
            buttonCancel.SetBounds(309, 72, 75, 23);

            // AutoSize is turned on after SetBounds, so the label's width follows its text once
            // the label is added to the form.
            label.AutoSize = true;
            textBox.Anchor = textBox.Anchor | AnchorStyles.Right;
            buttonOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            form.ClientSize = new System.Drawing.Size(396, 107);
            form.Controls.AddRange(new Control[] { label, textBox, buttonOk, buttonCancel });
            // The width is sized to the label's right edge plus 10, with a minimum of 300. A label
            // ending at 450 gives 460; a short prompt gives 300. The right-anchored text box and
            // buttons follow that edge.
            form.ClientSize = new System.Drawing.Size(Math.Max(300, label.Right + 10), 107);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.MinimizeBox = false;
            form.MaximizeBox = false;
            // Enter triggers OK and Escape triggers Cancel.
            form.AcceptButton = buttonOk;
            form.CancelButton = buttonCancel;

            DialogResult dialogResult = form.ShowDialog();
            // The text is copied back even on Cancel, so callers decide by the returned result.
            value = textBox.Text;
            // ShowDialog only hides the form, so it is released here.
            form.Dispose();
            return dialogResult;
        }
    }
}
