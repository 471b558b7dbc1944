/*
 * Shows a fixed-size, centred window whose only content is the description text from the project
 * resources, filling the form inside 10-pixel padding.
 */
using System.Windows.Forms;
using PelnoNor.Properties;

namespace PelnoNor
{
    /// <summary>
    /// Tells what the tool does.
    /// </summary>
    public class About : Form
    {
        public About()
        {
            Text = "About PelnoNor";
            Width = 460;
            Height = 220;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new Label { Text = Resources.About_About_New_Relic_Description, Dock = DockStyle.Fill, Padding = new Padding(10) });
        }
    }
}
