/*
 * Exercises editing on the main form's canvas: shape, tail and text buttons, the blackout preset,
 * keyboard nudges with undo, copy, paste, duplicate and delete, clearing the page, selecting from
 * the list, stamps and the context menu. Each test opens a page, acts through the form's handlers
 * or controls, and reads the result from the canvas's bubble list.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RallaDor.Tests
{
    public class EditingTests
    {
        /// <summary>
        /// Key passes a KeyEventArgs for k to OnKeyDown, with the form as sender.
        /// </summary>
        static void Key(MainForm f, Keys k) => Ui.Call(f, "OnKeyDown", f, new KeyEventArgs(k));

        [Fact]
        public void ShapeTailAndTextButtonsRestyleTheSelectedBubble()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _);
                var c = Ui.Canvas(f);
                Ui.Call(f, "AddBubble");
                // The shape and tail buttons act on the bubble that is already selected, so
                // AddBubble has to come first.
                Ui.Field<Button>(f, "_btnShapeCloud").PerformClick();
                Ui.Field<Button>(f, "_btnTailBubble").PerformClick();
                Ui.Field<TextBox>(f, "_txtSerifText").Text = "やあ";
                var b = c.SelectedBubble;
                Assert.Equal("cloud", b.Shape);
                Assert.Equal("bubble", b.TailType);
                Assert.Equal("やあ", b.Text);
                // The first row of the bubble list must show the new text, so the list follows
                // edits made in the text box.
                Assert.Contains("やあ", Ui.Field<ListBox>(f, "_listBubbles").Items[0].ToString());
                Ui.Close(f);
            });
        }

        [Fact]
        public void BlackoutBubbleGetsItsPreset()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _);
                var c = Ui.Canvas(f);
                // Here the shape is chosen before the bubble exists, so the new bubble is created
                // with the blackout preset: black fill, horizontal text, and wider than tall.
                Ui.Field<Button>(f, "_btnShapeBlackout").PerformClick();
                Ui.Call(f, "AddBubble");
                var b = c.SelectedBubble;
                Assert.Equal("blackout", b.Shape);
                Assert.Equal(Color.Black.ToArgb(), b.FillColor.ToArgb());
                Assert.Equal("horizontal", b.TextDirection);
                Assert.True(b.W > b.H);
                Ui.Close(f);
            });
        }

        [Fact]
        public void ArrowKeysNudgeTheSelectionAsOneUndoStep()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _);
                var c = Ui.Canvas(f);
                Ui.Call(f, "AddBubble");
                var b = c.SelectedBubble;
                int x = b.X, y = b.Y;
                // Right moves by 1 and Shift+Down by 10, so from (x, y) the bubble ends at (x + 2,
                // y + 10).
                Key(f, Keys.Right); Key(f, Keys.Right); Key(f, Keys.Down | Keys.Shift);
                Assert.Equal(x + 2, b.X);
                Assert.Equal(y + 10, b.Y);
                // A single Undo must restore both coordinates, which means the three nudges were
                // recorded as one undo step.
                c.Undo();
                Assert.Equal(x, c.Bubbles[0].X);
                Assert.Equal(y, c.Bubbles[0].Y);
                Ui.Close(f);
            });
        }

        [Fact]
        public void CopyPasteAndDuplicateAddOffsetCopies()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _);
                var c = Ui.Canvas(f);
                // Copy takes the selected bubble at X = 10. Paste places a copy 20 to the right,
                // at 30, and selects it. Duplicate then copies that selection to 50 and keeps the
                // text.
                c.AddBubble(new BubbleData { X = 10, Y = 10, W = 80, H = 80, Text = "元" });
                Key(f, Keys.Control | Keys.C);
                Key(f, Keys.Control | Keys.V);
                Key(f, Keys.Control | Keys.D);
                Assert.Equal(3, c.Bubbles.Count);
                Assert.Equal(30, c.Bubbles[1].X);
                Assert.Equal(50, c.Bubbles[2].X);
                Assert.Equal("元", c.Bubbles[2].Text);
                // Delete removes only the selected item, leaving 2 of the 3.
                Key(f, Keys.Delete);
                Assert.Equal(2, c.Bubbles.Count);
                Ui.Close(f);
            });
        }

        [Fact]
        public void ClearAllAsksAndEmptiesThePage()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _);
                var c = Ui.Canvas(f);
                Ui.Call(f, "AddBubble");
                Ui.Call(f, "AddStamp");
                // Clearing asks first. The answer Yes lets it remove the stamp as well as the
                // bubble and empty the bubble list.
                using (Ui.Answer("Yes")) Ui.Call(f, "ConfirmClearAll");
                Assert.Empty(c.Bubbles);
                Assert.Equal(0, Ui.Field<ListBox>(f, "_listBubbles").Items.Count);
                Ui.Close(f);
            });
        }

        [Fact]
        public void BubbleListRowSelectsOnTheCanvas()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _);
                var c = Ui.Canvas(f);
                Ui.Call(f, "AddBubble");
                Ui.Call(f, "AddBubble");
                // Setting the list index is enough: the list's selection change drives the canvas
                // selection.
                Ui.Field<ListBox>(f, "_listBubbles").SelectedIndex = 0;
                Assert.Equal(0, c.SelectedIdx);
                Ui.Close(f);
            });
        }

        [Fact]
        public void StampTakesTheChosenGlyphAndRelativeSize()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _);
                var c = Ui.Canvas(f);
                // Stamp buttons carry their glyph in Tag. The click stores ♠Q as the glyph for the
                // next stamp.
                var spade = Ui.Field<FlowLayoutPanel>(f, "_stampGrid").Controls.OfType<Button>().First(b => (string)b.Tag == "♠Q");
                Ui.Call(f, "StampBtn_Click", spade, System.EventArgs.Empty);
                Ui.Call(f, "AddStamp");
                var s = c.SelectedBubble;
                Assert.True(s.IsStamp);
                Assert.Equal("♠Q", s.StampChar);
                // A stamp's size is relative, so its pixel width is StampSize converted through
                // RelToImagePixels, and the stamp stays square.
                Assert.Equal(c.RelToImagePixels(s.StampSize), s.W);
                Assert.Equal(s.W, s.H);
                Ui.Close(f);
            });
        }

        [Fact]
        public void ContextMenuOffersAddsOnEmptySpaceAndEditsOnAnItem()
        {
            Ui.Run(() =>
            {
                var f = Ui.WithPage(out _);
                var c = Ui.Canvas(f);
                // A right click at client point (1, 1) on a fresh page hits nothing, so the menu
                // offers the add entries.
                Ui.Call(f, "Canvas_ContextMenuRequested", c, new MouseEventArgs(MouseButtons.Right, 1, 1, 1, 0));
                var menu = Ui.Field<ContextMenuStrip>(f, "_canvasMenu");
                Assert.Contains(menu.Items.Cast<ToolStripItem>(), i => i.Text.StartsWith("吹き出しを追加"));
                menu.Close();
                Ui.Call(f, "AddBubble");
                // Deselect makes sure the selection checked later comes from the right click
                // itself.
                c.Deselect();
                var b = c.Bubbles[0];
                var view = Ui.Field<MaterialView>(c, "_view");
                // The bubble centre is in image coordinates; the view's ToClient turns it into the
                // client point that a mouse event would carry.
                Point p = Point.Round(view.ToClient(new PointF(b.X + b.W / 2, b.Y + b.H / 2)));
                Ui.Call(f, "Canvas_ContextMenuRequested", c, new MouseEventArgs(MouseButtons.Right, 1, p.X, p.Y, 0));
                menu = Ui.Field<ContextMenuStrip>(f, "_canvasMenu");
                Assert.Equal(0, c.SelectedIdx);
                // Right-clicking an item selects it, at index 0, and the menu read again
                // afterwards offers delete instead.
                Assert.Contains(menu.Items.Cast<ToolStripItem>(), i => i.Text.StartsWith("削除"));
                menu.Close();
                Ui.Close(f);
            });
        }
    }
}
