/*
 * Shows the Separator control: a horizontal one with a title, one without a title in a chosen
 * LineColor, and a vertical one.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Obtanix.LicenseAuthorization;

namespace SeparatorExample
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs the UI thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Form form = new Form();
            form.Text = "Separator example";
            form.ClientSize = new Size(320, 160);

            Separator titled = new Separator();
            titled.Text = "Licence";
            titled.Location = new Point(10, 10);
            titled.Width = 240;

            Separator plain = new Separator();
            plain.LineColor = Color.Blue;
            plain.Location = new Point(10, 60);
            plain.Width = 240;

            Separator vertical = new Separator();
            // Turning the separator vertical alone does not set its shape, so the size on the next
            // lines sets a 4-pixel width and a 140-pixel height.
            vertical.Orientation = Separator.Directions.Vertical;
            vertical.Location = new Point(280, 10);
            // Placed at y 10, its 140-pixel height ends at 150, inside the 160-pixel client
            // height.
            vertical.Size = new Size(4, 140);

            form.Controls.Add(titled);
            form.Controls.Add(plain);
            form.Controls.Add(vertical);
            // Shows the form and runs its message loop until the window is closed.
            Application.Run(form);
        }
    }
}
