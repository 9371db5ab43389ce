/*
 * Paints a non-interactive etched divider. OnPaint first draws a caption through DrawTitle when
 * there is one, then passes the caption's width and half its height to DrawSeparator as the line's
 * starting point. The etch is two one-pixel lines drawn with one shared pen: the first in
 * LineColor, the second in the system highlight colour, offset by one pixel. Every property setter
 * calls Invalidate, and ResizeRedraw repaints on resize, so any change shows on the next paint.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;

namespace Obtanix.LicenseAuthorization
{
    public class Separator : Control
    {
        public enum Directions
        {
            Horizontal,
            Vertical
        }

        private Directions _orientation;

        private System.ComponentModel.Container components = null;

        /// <summary>
        /// One pen draws both strokes, and DrawSeparator sets its colour before each one, so its
        /// initial colour never shows. The control owns this pen and disposes it in Dispose.
        /// </summary>
        private readonly Pen _drawingPen = new Pen(SystemColors.Control);

        private Color _lineColor = ControlPaint.ContrastControlDark;

        public Separator()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();

            // Setup custom drawing
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
            // UserPaint, AllPaintingInWmPaint and DoubleBuffer send all drawing through OnPaint
            // into an off-screen buffer. ResizeRedraw repaints the whole control on every resize,
            // because where the line ends depends on the current width.
            ResizeRedraw = true;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            _drawingPen.Dispose();
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.Size = new System.Drawing.Size(100, 2);
            this.TabStop = false;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets title text on top of the separator.
        /// This only applies in the Horizontal direction.
        /// </summary>
        public override string Text
        {
            get
            {
                return base.Text;
            }
            set
            {
                base.Text = value;
                // Invalidate makes the next paint re-measure the caption and move the line's start
                // to match.
                Invalidate();
            }
        }

        /// <summary>
        /// Gets or sets whether the separator should be vertical or horizontal.
        /// </summary>
        [DefaultValue(Directions.Horizontal)]
        public Directions Orientation
        {
            get
            {
                return _orientation;
            }
            set
            {
                _orientation = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Colour of main line.
        /// </summary>
        public Color LineColor
        {
            get
            {
                return _lineColor;
            }
            set
            {
                _lineColor = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Gets or sets whether focus can be taken by this control.
        /// Since a separator does not do anything interactive, this is always false.
        /// </summary>
        [Browsable(false)]
        public new bool TabStop
        {
            // Browsable(false) keeps this hiding property out of the designer's property grid. The
            // value still passes straight to the base, so only the false set in
            // InitializeComponent keeps the control out of the tab order.
            get
            {
                return base.TabStop;
            }
            set
            {
                base.TabStop = value;
            }
        }
        #endregion

        #region Helper methods
        /// <summary>
        /// Draws the title, if the title exists.
        /// </summary>
        /// <param name="graphics"></param>
        /// <returns>The size of the title that was drawn.</returns>
        private SizeF DrawTitle(Graphics graphics)
        {
            Brush brush = SystemBrushes.ControlText;
            StringFormat format = new StringFormat(StringFormatFlags.NoWrap);
            format.Trimming = StringTrimming.EllipsisCharacter;
            SizeF titleSize = graphics.MeasureString(Text, Font);
            // The caption is clipped to the smaller of its measured width and the control width.
            // For example, a caption measuring 140.2 in a 100-pixel control is drawn in 100 pixels
            // and ends with an ellipsis.
            int clippedWidth = (int)Math.Min(Math.Ceiling(titleSize.Width), Math.Ceiling((double)Width));
            RectangleF rect = new RectangleF(0, 0, clippedWidth, titleSize.Height);
            graphics.DrawString(Text, Font, brush, rect, format);
            format.Dispose();
            // Returns the full measured size, not the clipped one, so the caller starts the line
            // after the whole caption width.
            return titleSize;
        }

        /// <summary>
        /// Drawes an etced horizontal line with the given parameters.
        /// </summary>
        /// <param name="graphics"></param>
        /// <param name="x">Distance from left</param>
        /// <param name="y">Distance from top</param>
        private void DrawSeparator(Graphics graphics, int x, int y)
        {
            if (x >= Right)
            {
                return;
            }
            Point start = new Point(x, y);
            Point end = new Point(ClientRectangle.Width, y);
            // In vertical mode x and y are ignored, and the line runs down the full height two
            // pixels in from the right edge.
            if (Orientation == Directions.Vertical)
            {
                start = new Point(ClientRectangle.Width - 2, 0);
                end = new Point(ClientRectangle.Width - 2, Height);
            }
            _drawingPen.Color = _lineColor;
            graphics.DrawLine(_drawingPen, start, end);
            _drawingPen.Color = SystemColors.ControlLightLight;
            // The highlight stroke goes one pixel lower. In vertical mode it also goes one pixel
            // right, which puts it beside the dark line.
            start.Offset(0, 1);
            end.Offset(0, 1);
            if (Orientation == Directions.Vertical)
            {
                start.Offset(1, 0);
                end.Offset(1, 0);
            }
            graphics.DrawLine(_drawingPen, start, end);
        }
        #endregion

        #region Drawing events
        protected override void OnPaint(PaintEventArgs pe)
        {
            // With no caption both values stay at the client origin, so the line runs along row 0.
            int startY = ClientRectangle.Top;
            int startX = ClientRectangle.Left;
            SizeF titleSize = new SizeF(0, 0);

            // Handle title
            if ((Text != null) && (Text.Length > 0)
                && (Orientation == Directions.Horizontal))
            {
                titleSize = DrawTitle(pe.Graphics);
                // For example, a caption measuring 40.3 by 13.2 gives a line at y = 7 starting at
                // x = 41, and sets Height to 14.
                startY += (int)Math.Ceiling(titleSize.Height / 2);
                startX += (int)Math.Ceiling(titleSize.Width);
                // Changing Height here resizes the control, and ResizeRedraw then schedules
                // another paint whenever the height actually changes.
                Height = (int)Math.Ceiling(titleSize.Height);
            }

            DrawSeparator(pe.Graphics, startX, startY);
            // base.OnPaint raises the Paint event after the built-in drawing, so subscribers draw
            // on top of the line.
            base.OnPaint(pe);
        }
        #endregion
    }
}
