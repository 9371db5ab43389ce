/*
 * Renders the Separator control into bitmaps and checks pixel by pixel where its two-tone etched
 * line falls. Horizontally the line starts after the title text, measured with the control's own
 * font, and sits at half the title's height. Vertically it runs down two columns at the right
 * edge, and the title plays no part. LineColor sets the dark row or column, and
 * SystemColors.ControlLightLight sets the highlight beside it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NUnit.Framework;
using Obtanix.LicenseAuthorization;

namespace Obtanix.WinForms.Tests.LicenseAuthorization
{
    [TestFixture]
    public class SeparatorTest
    {
        // Draws the separator into a bitmap and checks the etch: LineColor on row y, the highlight
        // colour on row y + 1, from startX to the right edge, and no line left of startX.
        private static void AssertEtch(string title)
        {
            using (Separator separator = new Separator())
            using (Bitmap bitmap = new Bitmap(120, 30))
            {
                separator.Size = bitmap.Size;
                separator.LineColor = Color.Red;
                separator.Text = title;
                SizeF titleSize = SizeF.Empty;
                if (title.Length > 0)
                {
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    {
                        titleSize = graphics.MeasureString(title, separator.Font);
                    }
                }
                // With no title the size stays empty, so startX and y are both 0 and the etch must
                // cover rows 0 and 1 across the full width. Ceiling keeps a fractional measurement
                // from moving the check one pixel too early.
                int startX = (int)Math.Ceiling(titleSize.Width);
                int y = (int)Math.Ceiling(titleSize.Height / 2);
                separator.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));

                for (int x = startX; x < bitmap.Width; x++)
                {
                    Assert.AreEqual(Color.Red.ToArgb(), bitmap.GetPixel(x, y).ToArgb(), "line at x={0}", x);
                    Assert.AreEqual(SystemColors.ControlLightLight.ToArgb(), bitmap.GetPixel(x, y + 1).ToArgb(), "highlight at x={0}", x);
                }
                if (startX > 0)
                {
                    // Checked only with a title: the highlight must stop at startX, the line must
                    // sit below the top row, and the control's height must equal the title's
                    // rounded-up height.
                    Assert.AreNotEqual(SystemColors.ControlLightLight.ToArgb(), bitmap.GetPixel(startX - 1, y + 1).ToArgb());
                    Assert.Greater(y, 0);
                    Assert.AreEqual((int)Math.Ceiling(titleSize.Height), separator.Height);
                }
            }
        }

        [Test]
        public void WithoutTitleTheEtchRunsAlongTheTopRows()
        {
            AssertEtch("");
        }

        [Test]
        public void WithTitleTheEtchStartsAfterItAtHalfItsHeight()
        {
            AssertEtch("Licence");
        }

        [Test]
        public void VerticalEtchRunsDownTwoPixelsInFromTheRightEdgeAndIgnoresTheTitle()
        {
            using (Separator separator = new Separator())
            using (Bitmap bitmap = new Bitmap(10, 40))
            {
                separator.Size = bitmap.Size;
                separator.Orientation = Separator.Directions.Vertical;
                separator.LineColor = Color.Blue;
                separator.Text = "Licence";
                separator.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));

                for (int y = 1; y < bitmap.Height; y++)
                {
                    // For a width of 10 the line is column 8 and the highlight column 9; row 0 is
                    // not checked.
                    Assert.AreEqual(Color.Blue.ToArgb(), bitmap.GetPixel(8, y).ToArgb(), "line at y={0}", y);
                    Assert.AreEqual(SystemColors.ControlLightLight.ToArgb(), bitmap.GetPixel(9, y).ToArgb(), "highlight at y={0}", y);
                }
                // The height set from the bitmap, 40, is kept even though a title is set.
                Assert.AreEqual(40, separator.Height);
            }
        }
    }
}
