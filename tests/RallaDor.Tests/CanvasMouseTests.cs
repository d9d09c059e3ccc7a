/*
 * Mouse tests for ImageCanvas that send mouse events without real input. Image coordinates are
 * turned into client points through the canvas's _view, and Control's protected mouse handlers are
 * invoked by reflection. One test drags a bubble's body, its tail and a stamp's corner, then
 * undoes step by step. The other tells a right click, which raises the context menu, from a right
 * drag, which pans, and checks wheel zoom and fit.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace RallaDor.Tests
{
    public class CanvasMouseTests
    {
        static void Mouse(ImageCanvas c, string what, MouseButtons button, PointF imagePt)
        {
            var view = Ui.Field<MaterialView>(c, "_view");
            // Working from image coordinates keeps the tests valid at any zoom or pan. The point
            // is rounded because MouseEventArgs takes whole pixels.
            Point p = Point.Round(view.ToClient(imagePt));
            // The handlers are protected on Control, so they are looked up with NonPublic.
            // Invoking them on the canvas reaches its overrides.
            typeof(Control).GetMethod(what, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(c, new object[] { new MouseEventArgs(button, 1, p.X, p.Y, 0) });
        }

        static void Drag(ImageCanvas c, PointF from, PointF to)
        {
            Mouse(c, "OnMouseDown", MouseButtons.Left, from);
            // A midpoint move comes before the end point, so each drag delivers two moves before
            // the release.
            Mouse(c, "OnMouseMove", MouseButtons.Left, new PointF((from.X + to.X) / 2, (from.Y + to.Y) / 2));
            Mouse(c, "OnMouseMove", MouseButtons.Left, to);
            Mouse(c, "OnMouseUp", MouseButtons.Left, to);
        }

        [Fact]
        public void DragMovesResizesAndBendsTheTailWithOneUndoStepEach()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _, 800, 600);
                var c = Ui.Canvas(f);
                c.AddBubble(new BubbleData { X = 100, Y = 100, W = 200, H = 100, TailTip = new Point(80, 300) });
                c.AddBubble(new BubbleData { Type = "stamp", X = 500, Y = 300, W = 80, H = 80, StampSize = 100 });
                c.Deselect();

                // Dragging from the body centre (200,150) by (+60,+40) moves the whole bubble: X
                // goes from 100 to 160 and the tail tip from (80,300) to (140,340). The ranges
                // allow for rounding.
                Drag(c, new PointF(200, 150), new PointF(260, 190));
                var b = c.Bubbles[0];
                Assert.Equal(0, c.SelectedIdx);
                Assert.InRange(b.X, 155, 165);
                Assert.InRange(b.TailTip.X, 135, 145);
                Assert.InRange(b.TailTip.Y, 335, 345);

                // Dragging from the tip itself moves only the tip, to about (400,500).
                Drag(c, b.TailTip, new PointF(400, 500));
                Assert.InRange(b.TailTip.X, 395, 405);

                // A zero-length drag at the stamp's centre (540,340) acts as a click and selects
                // it.
                Drag(c, new PointF(540, 340), new PointF(540, 340));
                Assert.Equal(1, c.SelectedIdx);
                // (580,380) is the stamp's bottom-right corner, and dragging it by (+40,+20)
                // resizes it. W and H stay equal at about 80 + 40 = 120. StampSize follows as W ×
                // 1000 / 800, the page width, so 120 gives 150.
                Drag(c, new PointF(580, 380), new PointF(620, 400));
                var s = c.Bubbles[1];
                Assert.Equal(s.W, s.H);
                Assert.InRange(s.W, 115, 125);
                Assert.Equal((int)System.Math.Round(s.W * 1000f / 800), s.StampSize);

                // Each drag is its own undo step. The first Undo brings the stamp back to 80 wide,
                // and the second moves the tail tip away from (400,500).
                c.Undo();
                Assert.Equal(80, c.Bubbles[1].W);
                c.Undo();
                Assert.NotEqual(new Point(400, 500), c.Bubbles[0].TailTip);
                Ui.Close(f);
            });
        }

        [Fact]
        public void RightClickWithoutDragRaisesTheMenuAndRightDragPans()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _, 800, 600);
                var c = Ui.Canvas(f);
                int menus = 0;
                c.ContextMenuRequested += delegate { menus++; };
                // A right press and release at the same point raises ContextMenuRequested once and
                // records the image position near (300,300).
                Mouse(c, "OnMouseDown", MouseButtons.Right, new PointF(300, 300));
                Mouse(c, "OnMouseUp", MouseButtons.Right, new PointF(300, 300));
                Assert.Equal(1, menus);
                Point pos = c.GetLastMouseImagePos().Value;
                Assert.InRange(pos.X, 297, 303);
                Assert.InRange(pos.Y, 297, 303);
                // ?. allows for the form not having created _canvasMenu.
                Ui.Field<ContextMenuStrip>(f, "_canvasMenu")?.Close();
                var view = Ui.Field<MaterialView>(c, "_view");
                float panX = view.PanX;
                Mouse(c, "OnMouseDown", MouseButtons.Right, new PointF(300, 300));
                Mouse(c, "OnMouseMove", MouseButtons.Right, new PointF(350, 300));
                Mouse(c, "OnMouseUp", MouseButtons.Right, new PointF(350, 300));
                // A 50-pixel right drag pans instead: the menu count stays at 1 and PanX changes.
                Assert.Equal(1, menus);
                Assert.NotEqual(panX, view.PanX);
                // A wheel delta of 120 zooms in above 1, and FitToWindow then sets the zoom back
                // to exactly 1 for this 800×600 page.
                c.HandleMouseWheel(new MouseEventArgs(MouseButtons.None, 0, 10, 10, 120));
                Assert.True(view.Zoom > 1f);
                c.FitToWindow();
                Assert.Equal(1f, view.Zoom);
                Ui.Close(f);
            });
        }
    }
}
