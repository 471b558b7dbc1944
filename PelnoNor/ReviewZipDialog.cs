using System.Windows.Forms;

namespace PelnoNor
{
    /// <summary>
    /// Asks what to do with the support zip: Yes to look at it first, OK to upload it, Cancel to
    /// stop. It can be shown again after Yes.
    /// </summary>
    public class ReviewZipDialog : Form
    {
        public ReviewZipDialog()
        {
            Text = "Send support data";
            Width = 460;
            Height = 160;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(new Button { Text = "Upload", DialogResult = DialogResult.OK });
            buttons.Controls.Add(new Button { Text = "Review file", DialogResult = DialogResult.Yes });
            CancelButton = cancel;

            Controls.Add(new Label { Text = "The support data has been saved to a zip file. Review the file before you upload it to support.", Dock = DockStyle.Fill, Padding = new Padding(10) });
            Controls.Add(buttons);
        }
    }
}
