/*
 * Lets the user mark areas on a material image and cuts each area into its own bitmap, keeping
 * only connected coloured pixels and leaving the rest transparent. Ask loads the image, shows this
 * form as a modal dialog and, once the user confirms, hands back the crops for the caller to save.
 * The nested canvas labels the 8-connected groups of pixels whose alpha reaches the threshold,
 * once and only when first needed. For each drawn rectangle or polygon it then accepts every group
 * with at least half of its pixels inside, and widens the crop to cover those groups. The coloured
 * on-screen preview and the final crops both come from the same planning step, so the preview
 * shows what will be cut.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RallaDor
{
    /// <summary>
    /// 「素材用」フォルダの画像を、枠をつける前に調整する。
    ///   ・切り取り：残したい範囲だけ囲って切り出す（元の画像は _ゴミ箱 へ）
    ///   ・分割    ：複数まとめて1枚の画像にしてしまったのを分ける。囲いを複数つけると、
    ///               それぞれ別のファイルに切り出される。
    /// 囲いには矩形と自由（なげなわ）の2つの形がある。混ぜて置いてよい。自由を使うには
    /// 下の「囲い方」ボタンで切り替える。自由は、押したまま囲って始点まで戻すと閉じる
    /// （離した位置が始点から遠ければ取り消し＝囲い直し）。
    ///
    /// 囲いは「色の付いた部分の塊」（色付きで見えている画素のつながり）に当てて切る。
    /// 囲いに半分以上入っている塊は丸ごと採る。採った塊が囲いから
    /// はみ出していても、その外までつながった（色の付いた）部分は残す。点線がその切り出し範囲。
    /// 半分に満たない切れ端は採らない。
    ///
    /// 囲いを選んで Delete で消せる。リサイズや移動はしない。
    /// ホイールで拡大／縮小、右ドラッグで表示位置移動。
    /// 操作（検査ウィンドウと同じ操作体系）：
    ///   左ドラッグ／ホイール／右ドラッグ／クリック ── 囲う（複数可）／拡大縮小／表示移動／選ぶ
    /// </summary>
    public class MaterialEditForm : Form
    {
        /// <summary>
        /// Filled only after the user confirms the cut. Ask passes these bitmaps to its caller, and
        /// neither the form nor the canvas disposes them.
        /// </summary>
        public List<Bitmap> Crops { get; private set; }

        // 検査ウィンドウ（ReviewForm）と同じ姿
        private static readonly Color BackDark  = Color.FromArgb(42, 30, 0);
        private static readonly Color Fore      = Color.FromArgb(255, 248, 224);
        private static readonly Color BtnFace   = Color.FromArgb(26, 18, 0);
        private static readonly Color BtnBorder = Color.FromArgb(120, 96, 40);

        private readonly EditCanvas _canvas;
        private readonly Label _lblHint;

        /// <summary>
        /// Private so the form is opened only through Ask, which loads the image and disposes it
        /// after the dialog closes.
        /// </summary>
        private MaterialEditForm(Image img, string title)
        {
            Text = "素材の編集 ── " + title;
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = true;
            MinimizeBox = false;
            BackColor = BackDark;
            MinimumSize = new Size(440, 380);
            // With KeyPreview set, the form's OnKeyDown sees F1 before the focused canvas does.
            KeyPreview = true;

            // Example: a 1000x700 image on a 1920x1040 work area gives a width of min(1440,
            // max(600, 1080)) = 1080 and a height of min(832, max(480, 850)) = 832.
            Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            // 初期サイズは作業領域の幅3/4・高さ4/5までに抑える。
            ClientSize = new Size(
                Math.Min(wa.Width * 3 / 4, Math.Max(600, img.Width + 80)),
                Math.Min(wa.Height * 4 / 5, Math.Max(480, img.Height + 150)));

            _lblHint = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 26,
                ForeColor = Fore,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 4, 10, 4)
            };

            _canvas = new EditCanvas(img) { Dock = DockStyle.Fill };
            // Keeps the hint's mode text in step with the enclosure count whenever an enclosure is
            // added or deleted.
            _canvas.RegionsChanged += (s, e) => UpdateHint();

            Button btnOk = MakeButton("切り出す", bold: true);
            btnOk.Click += (s, e) =>
            {
                // With no enclosure placed, the button does nothing and shows no message.
                if (_canvas.RegionCount == 0) return;
                // There can be fewer crops than enclosures, because an enclosure that accepts no
                // group yields no bitmap; zero crops means nothing inside any enclosure qualified.
                List<Bitmap> crops = _canvas.BuildCrops();
                if (crops.Count == 0)
                {
                    MessageBox.Show(this,
                        "囲った範囲に、切り出せるインクがありませんでした。\n" +
                        "囲いに半分以上入っている塊だけを切り出します（色の付いた部分）。",
                        "素材の編集", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                string confirm = crops.Count == 1
                    ? "囲った範囲（色の付いた部分）を切り出します。\n元の画像は「_ゴミ箱」フォルダへ移動します。\n\nよろしいですか？"
                    : string.Format("囲った {0} 個の範囲を、それぞれ別のファイルに切り出します。\n" +
                                    "元の画像は「{1}」フォルダへ移動します。\n\nよろしいですか？",
                                    crops.Count, MaterialTrash.FolderName);
                if (MessageBox.Show(this, confirm, "素材の編集",
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2) != DialogResult.OK)
                {
                    // Declining disposes the bitmaps just built, because nothing else holds them.
                    foreach (Bitmap c in crops) c.Dispose();
                    return;
                }
                // Setting DialogResult closes the modal dialog with OK, and Ask then reads Crops.
                Crops = crops;
                DialogResult = DialogResult.OK;
            };
            Button btnCancel = MakeButton("キャンセル", bold: false);
            // The button's DialogResult closes the dialog as Cancel with no handler, and
            // CancelButton below also binds Escape to it.
            btnCancel.DialogResult = DialogResult.Cancel;

            // 囲い方のトグル。左ドラッグで囲う／ホイールで拡大縮小／右ドラッグで移動／
            // クリックで選ぶの操作は囲いの出し方によらず同じ。
            Button btnShape = MakeButton(ShapeButtonText(false), bold: false);
            btnShape.Margin = new Padding(24, 0, 4, 0);
            btnShape.Click += (s, e) =>
            {
                // Only the next drag is affected; enclosures already placed keep their own kind.
                // Focus goes back to the canvas so the wheel and Delete keep working without an
                // extra click.
                _canvas.Freehand = !_canvas.Freehand;
                btnShape.Text = ShapeButtonText(_canvas.Freehand);
                _canvas.Focus();
            };

            // In a right-to-left flow the first control added sits at the right edge, so Cancel is
            // rightmost, then the cut button, and the shape toggle is leftmost.
            FlowLayoutPanel bottom = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                BackColor = BackDark,
                Padding = new Padding(0, 8, 8, 8)
            };
            bottom.Controls.Add(btnCancel);
            bottom.Controls.Add(btnOk);
            bottom.Controls.Add(btnShape);
            CancelButton = btnCancel;

            // The Fill canvas is added first because WinForms lays out docked controls from the
            // last one added back to the first. The hint and the bottom bar therefore take their
            // strips first, and the canvas fills only the space that is left.
            Controls.Add(_canvas);
            Controls.Add(bottom);
            Controls.Add(_lblHint);

            // Sets the "no range" text before any enclosure exists.
            UpdateHint();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            UiScaler.FitToScreen(this);
        }

        private void UpdateHint()
        {
            // Zero enclosures shows none, one means a single crop that replaces the image, and two
            // or more means a split into that many files.
            int n = _canvas.RegionCount;
            string what = n == 0 ? "範囲なし"
                        : n == 1 ? "切り取り（この範囲だけを残す）"
                        : string.Format("分割（{0}個のファイルに分ける）", n);
            _lblHint.Text = "現在: " + what + "\u3000\u3000［F1］操作と切り出し方の説明";
        }

        // トグルの表示：自由（ON）／矩形（OFF）
        private static string ShapeButtonText(bool freehand)
        {
            return "囲い方: " + (freehand ? "自由" : "矩形");
        }

        private void ShowHelp()
        {
            // 検査ウィンドウの説明書き＋この画面固有の切り出しの話を足したもの
            MessageBox.Show(this,
                "左ドラッグ ── 囲う（複数可）\n" +
                "ホイール ── 拡大／縮小\n" +
                "右ドラッグ ── 表示位置の移動\n" +
                "クリック ── 囲いを選ぶ（Delete で削除、リサイズはできません）\n\n" +
                "囲い方は下の「囲い方」ボタンで矩形／自由（なげなわ）を切り替えます。\n" +
                "自由は、押したまま囲って始点の丸まで戻すと閉じられます\n" +
                "（丸が緑に変わり、中身が薄く塗られます）。\n" +
                "始点に戻さずに離したぶんは取り消しになるので、囲い直せます。\n" +
                "矩形と混ぜて置けます。\n\n" +
                "色の付いた部分が切り出す中身です（選択中＝オレンジ、他＝青）。\n" +
                "囲いに半分以上入っている塊だけを丸ごと採り、囲いからはみ出したぶんも\n" +
                "一緒に切り出します（点線が実際の切り出し範囲）。\n" +
                "半分に満たない切れ端は黒のまま残り、切り出しには入りません。",
                "素材の編集 ── 操作説明",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // F1 ではヘルプを開く。焦点がどこにあっても効く。
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // F1 is handled here and marked as handled, so the canvas's own key handling does not
            // act on it.
            if (e.KeyCode == Keys.F1)
            {
                ShowHelp();
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }

        // 検査ウィンドウの MakeButton と同じ作り
        private static Button MakeButton(string text, bool bold)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(0, 32),
                Margin = new Padding(4, 0, 4, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = BtnFace,
                ForeColor = Fore,
                Font = new Font("Meiryo UI", 9f, bold ? FontStyle.Bold : FontStyle.Regular),
                FlatAppearance = { BorderColor = BtnBorder }
            };
        }

        /// <summary>
        /// 編集ウィンドウを開き、OK を押したら切り出した画像の列を返す（呼び出し側が保存する）。
        /// 画像が読めないとき、キャンセルしたときは false を返す。
        /// </summary>
        public static bool Ask(IWin32Window owner, string imagePath, out List<Bitmap> crops)
        {
            // crops is left null on every path that returns false.
            crops = null;
            Image img;
            // Any load failure, such as a missing file or an unreadable format, returns false
            // without showing a message.
            try { img = Image.FromFile(imagePath); } catch (Exception) { return false; }
            try
            {
                // title にファイル名（拡張子なし）を渡す
                using (MaterialEditForm f = new MaterialEditForm(img, Path.GetFileNameWithoutExtension(imagePath)))
                {
                    UiScaler.ApplyCurrent(f);
                    // Returning true needs an OK close and at least one crop; Cancel, Escape and
                    // the window's close box all end in false.
                    if (f.ShowDialog(owner) == DialogResult.OK && f.Crops != null && f.Crops.Count > 0)
                    {
                        // The crops are new bitmaps filled from the copied pixel buffer, so they
                        // stay usable after the form is disposed and after the finally block
                        // disposes img.
                        crops = f.Crops;
                        return true;
                    }
                    return false;
                }
            }
            finally { img.Dispose(); }
        }

        /// <summary>
        /// 画像を表示し、囲い（矩形／自由）を置くキャンバス。
        /// 色の付いた画素のつながり（塊）を求めておき、囲いごとに採る塊を決める。
        /// </summary>
        private sealed class EditCanvas : Control
        {
            /// <summary>
            /// The selected enclosure's groups are painted orange and the others blue; green marks
            /// a freehand outline that can be closed.
            /// </summary>
            private static readonly Color InkSelected = Color.FromArgb(255, 150, 0);
            private static readonly Color InkOther    = Color.FromArgb(40, 90, 230);
            private static readonly Color SnapOk      = Color.FromArgb(60, 220, 120);

            /// <summary>
            /// Only alpha decides, never colour: in an image with no transparent pixels every pixel
            /// counts as ink, and the whole picture becomes one group.
            /// </summary>
            private const int AlphaThreshold = 16;   // これ以上の不透明度を「色の付いた画素」とみなす
            /// <summary>
            /// Example: a group of 7 pixels with 4 inside gives 400 &gt;= 350 and is taken; with 3
            /// inside it gives 300 &lt; 350 and is left out. Exactly half counts as taken.
            /// </summary>
            private const int AcceptPercent = 50;    // 塊のこの割合以上が囲いに入っていれば採る
            /// <summary>
            /// Zoom multiplies the fit scale, so 1 is the fitted view and the image cannot be shown
            /// smaller than that.
            /// </summary>
            private const float ZoomMin = 1f;
            private const float ZoomMax = 40f;
            private const float SnapDistPx = 20f;    // 自由囲いを閉じる始点までの距離（画面上）
            /// <summary>
            /// A freehand stroke needs more than this many distinct points before the start circle
            /// can turn green and releasing the button can close it.
            /// </summary>
            private const int LassoMinPts = 10;

            /// <summary>
            /// Raised only when an enclosure is added or deleted, not when the selection changes.
            /// </summary>
            public event EventHandler RegionsChanged;

            private readonly Image _img;

            // 画素と塊の解析結果（初回に作る）
            private byte[] _px;
            /// <summary>
            /// Group id for each pixel at index y*_iw+x, or -1 below the alpha threshold. A
            /// non-null value means the analysis has already run.
            /// </summary>
            private int[] _comp;
            /// <summary>
            /// Pixel indices of each group, indexed by group id; _compBox holds each group's
            /// bounding box, whose right and bottom edges are exclusive.
            /// </summary>
            private int[][] _compPixels;
            private Rectangle[] _compBox;
            /// <summary>
            /// Image size captured at analysis time; all index arithmetic on _px and _comp uses
            /// these values.
            /// </summary>
            private int _iw;
            private int _ih;

            /// <summary>
            /// Enclosures in the order they were placed; this index plus one is the number shown on
            /// the label, and it is also the order of the crops.
            /// </summary>
            private readonly List<Shape> _shapes = new List<Shape>();
            private int _selected = -1;
            /// <summary>
            /// Preview cache kept parallel to _shapes by index; each entry owns its overlay bitmap.
            /// </summary>
            private readonly List<RegionView> _views = new List<RegionView>();
            /// <summary>
            /// Preview of the rectangle being dragged, kept apart from _views and freed on mouse
            /// up.
            /// </summary>
            private RegionView _dragView;

            /// <summary>
            /// Pan offsets are in screen pixels and are added after the image is centred.
            /// </summary>
            private float _zoom = 1f;
            private float _panX;
            private float _panY;
            private bool _panning;
            private Point _panStart;

            /// <summary>
            /// While _drawing is true, a rectangle drag keeps _dragShape and a freehand drag keeps
            /// _dragPts, both in image pixels.
            /// </summary>
            private bool _drawing;
            private Point _dragStartImg;
            private Shape _dragShape;
            private readonly List<Point> _dragPts = new List<Point>();
            private bool _lassoSnapped;

            public EditCanvas(Image img)
            {
                _img = img;
                BackColor = Color.FromArgb(60, 46, 8);
                // User paint with double buffering avoids flicker while dragging, and Selectable
                // lets the canvas take focus for Delete and the wheel.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                         ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                TabStop = true;
            }

            public bool Freehand { get; set; }

            public int RegionCount
            {
                get { return _shapes.Count; }
            }

            /// <summary>
            /// Scales the image to fit the client area, never enlarging it, with a 5% margin.
            /// Example: a 2000x1000 image in an 800x600 area gives sx 0.4 and sy 0.6, so 0.4 * 0.95
            /// = 0.38.
            /// </summary>
            private float FitScale()
            {
                if (_img == null || _img.Width == 0 || _img.Height == 0) return 1f;
                float sx = (float)ClientSize.Width / _img.Width;
                float sy = (float)ClientSize.Height / _img.Height;
                return Math.Max(0.01f, Math.Min(Math.Min(sx, sy), 1f) * 0.95f);
            }

            private float ViewScale
            {
                get { return FitScale() * _zoom; }
            }

            /// <summary>
            /// Centres the scaled image in the client area and then shifts it by the pan offsets.
            /// </summary>
            private RectangleF ImageRectOnScreen()
            {
                float scale = ViewScale;
                float w = _img.Width * scale;
                float h = _img.Height * scale;
                float x = (ClientSize.Width - w) / 2f + _panX;
                float y = (ClientSize.Height - h) / 2f + _panY;
                return new RectangleF(x, y, w, h);
            }

            /// <summary>
            /// Inverse of ToScreenPt, rounded to whole pixels. The result can lie outside the
            /// image, so code that builds enclosures clamps it.
            /// </summary>
            private Point ToImage(Point screen)
            {
                RectangleF r = ImageRectOnScreen();
                float scale = ViewScale;
                return new Point(
                    (int)Math.Round((screen.X - r.X) / scale),
                    (int)Math.Round((screen.Y - r.Y) / scale));
            }

            /// <summary>
            /// Width and Height themselves are allowed because these points are pixel edges:
            /// dragging to the right border gives a rectangle whose exclusive right edge equals the
            /// image width.
            /// </summary>
            private Point ClampToImage(Point p)
            {
                return new Point(
                    Math.Max(0, Math.Min(_img.Width, p.X)),
                    Math.Max(0, Math.Min(_img.Height, p.Y)));
            }

            private RectangleF ToScreen(Rectangle imgRect)
            {
                RectangleF r = ImageRectOnScreen();
                float scale = ViewScale;
                return new RectangleF(r.X + imgRect.X * scale, r.Y + imgRect.Y * scale,
                                      imgRect.Width * scale, imgRect.Height * scale);
            }

            private PointF ToScreenPt(Point imgPt)
            {
                RectangleF r = ImageRectOnScreen();
                float scale = ViewScale;
                return new PointF(r.X + imgPt.X * scale, r.Y + imgPt.Y * scale);
            }

            /// <summary>
            /// Searches from the last enclosure added, so the topmost one wins where enclosures
            /// overlap. The point is not clamped, so a click off the image returns -1.
            /// </summary>
            private int HitTestRegion(Point screen)
            {
                Point p = ToImage(screen);
                for (int i = _shapes.Count - 1; i >= 0; i--)
                {
                    if (_shapes[i].Contains(p.X, p.Y)) return i;
                }
                return -1;
            }

            // 画素を読み出し、色の付いた画素の8近傍のつながりを塊に分ける。
            private void EnsureAnalyzed()
            {
                // Runs once per canvas, because _img never changes after construction.
                if (_comp != null) return;

                _iw = _img.Width;
                _ih = _img.Height;
                _px = new byte[_iw * 4 * _ih];

                // Redrawing into 32bpp ARGB turns any source pixel format into BGRA bytes.
                // SourceCopy keeps the source alpha instead of blending onto the empty bitmap, and
                // nearest-neighbour with a half-pixel offset keeps the 1:1 copy free of
                // resampling.
                using (Bitmap bmp = new Bitmap(_iw, _ih, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.CompositingMode = CompositingMode.SourceCopy;
                        g.InterpolationMode = InterpolationMode.NearestNeighbor;
                        g.PixelOffsetMode = PixelOffsetMode.Half;
                        g.DrawImage(_img, new Rectangle(0, 0, _iw, _ih));
                    }
                    BitmapData data = bmp.LockBits(new Rectangle(0, 0, _iw, _ih),
                        ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        for (int y = 0; y < _ih; y++)
                        {
                            // Rows are copied one at a time because Stride is the bitmap's row
                            // pitch in memory, while _px is packed at exactly _iw*4 bytes per row;
                            // byte 3 of each pixel is alpha.
                            Marshal.Copy(data.Scan0 + y * data.Stride, _px, y * _iw * 4, _iw * 4);
                        }
                    }
                    finally { bmp.UnlockBits(data); }
                }

                _comp = new int[_iw * _ih];
                // -1 means not yet assigned; pixels below the threshold keep it for good.
                for (int i = 0; i < _comp.Length; i++) _comp[i] = -1;

                List<int[]> pixels = new List<int[]>();
                List<Rectangle> boxes = new List<Rectangle>();
                Stack<int> stack = new Stack<int>();
                List<int> members = new List<int>();

                // Scans in raster order, so group ids follow the position of each group's first
                // pixel, top to bottom and then left to right.
                for (int start = 0; start < _comp.Length; start++)
                {
                    if (_comp[start] >= 0 || _px[start * 4 + 3] < AlphaThreshold) continue;

                    int id = pixels.Count;
                    members.Clear();
                    // A pixel is labelled when pushed rather than when popped, so it never enters
                    // the stack twice. The explicit stack avoids deep recursion on large groups.
                    _comp[start] = id;
                    stack.Push(start);
                    int minX = _iw, minY = _ih, maxX = -1, maxY = -1;

                    while (stack.Count > 0)
                    {
                        int idx = stack.Pop();
                        members.Add(idx);
                        int x = idx % _iw;
                        int y = idx / _iw;
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;

                        // All eight neighbours are checked, so pixels touching only at a corner
                        // join the same group. The centre pixel is already labelled and fails the
                        // test.
                        for (int dy = -1; dy <= 1; dy++)
                        {
                            int ny = y + dy;
                            if (ny < 0 || ny >= _ih) continue;
                            for (int dx = -1; dx <= 1; dx++)
                            {
                                int nx = x + dx;
                                if (nx < 0 || nx >= _iw) continue;
                                int n = ny * _iw + nx;
                                if (_comp[n] < 0 && _px[n * 4 + 3] >= AlphaThreshold)
                                {
                                    _comp[n] = id;
                                    stack.Push(n);
                                }
                            }
                        }
                    }

                    pixels.Add(members.ToArray());
                    // Adding 1 makes the right and bottom edges exclusive; a lone pixel at (5,5)
                    // gets a 1x1 box at (5,5).
                    boxes.Add(Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1));
                }

                _compPixels = pixels.ToArray();
                _compBox = boxes.ToArray();
            }

            // 囲いに対して採る塊と、切り出し範囲を決める。採る塊が1つもなければ false。
            private bool PlanRegion(Shape s, out Rectangle output, out bool[] accept)
            {
                EnsureAnalyzed();
                Rectangle whole = new Rectangle(0, 0, _iw, _ih);
                // Only the part of the enclosure inside the image is considered.
                Rectangle clipped = Rectangle.Intersect(s.Bounds, whole);
                // output starts as the enclosure's bounds, so a crop always covers at least the
                // enclosed area, and each accepted group's box then widens it. Example: bounds
                // (10,10)-(50,50) and a group box (40,40)-(80,70) give output (10,10)-(80,70).
                output = clipped;
                accept = new bool[_compPixels.Length];
                // accept is sized to the group count even on this early false, so callers can
                // still index it.
                if (clipped.Width <= 0 || clipped.Height <= 0) return false;

                bool any = false;
                for (int c = 0; c < _compPixels.Length; c++)
                {
                    // The bounding-box test is a cheap filter that runs before the per-pixel
                    // count.
                    if (!_compBox[c].IntersectsWith(clipped)) continue;
                    int[] members = _compPixels[c];
                    int inside = 0;
                    for (int k = 0; k < members.Length; k++)
                    {
                        // Uses the enclosure's exact shape, so for a polygon only pixels inside
                        // the drawn outline count, not those in its bounding box.
                        if (s.Contains(members[k] % _iw, members[k] / _iw)) inside++;
                    }
                    // The long multiply keeps inside*100 from overflowing on very large groups.
                    if (inside * 100L >= members.Length * (long)AcceptPercent)
                    {
                        accept[c] = true;
                        any = true;
                        output = Rectangle.Union(output, _compBox[c]);
                    }
                }
                output = Rectangle.Intersect(output, whole);
                return any;
            }

            // 採った塊の画素だけを output の大きさの画像に写す。ink 指定時はその色で塗る（表示用）。
            private Bitmap BuildPixels(Rectangle output, bool[] accept, Color? ink)
            {
                // Ink colour bytes in BGRA order, matching _px and the locked bitmap.
                byte inkB = 0, inkG = 0, inkR = 0;
                if (ink.HasValue)
                {
                    inkB = ink.Value.B;
                    inkG = ink.Value.G;
                    inkR = ink.Value.R;
                }

                // Max(1, …) keeps the bitmap valid even when output is empty.
                Bitmap bmp = new Bitmap(Math.Max(1, output.Width), Math.Max(1, output.Height), PixelFormat.Format32bppArgb);
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                    ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try
                {
                    // The new buffer is all zeros, so every pixel not written below stays fully
                    // transparent. It spans Stride times height, so a single Marshal.Copy fills
                    // the whole bitmap.
                    byte[] buf = new byte[data.Stride * bmp.Height];
                    for (int c = 0; c < accept.Length; c++)
                    {
                        if (!accept[c]) continue;
                        int[] members = _compPixels[c];
                        for (int k = 0; k < members.Length; k++)
                        {
                            int x = members[k] % _iw - output.X;
                            int y = members[k] / _iw - output.Y;
                            // Pixels of an accepted group that fall outside output are skipped.
                            if (x < 0 || y < 0 || x >= bmp.Width || y >= bmp.Height) continue;
                            int dst = y * data.Stride + x * 4;
                            int src = members[k] * 4;
                            // Ink replaces only the colour, so the preview keeps the group's shape
                            // and edge softness.
                            if (ink.HasValue)
                            {
                                buf[dst] = inkB;
                                buf[dst + 1] = inkG;
                                buf[dst + 2] = inkR;
                            }
                            else
                            {
                                buf[dst] = _px[src];
                                buf[dst + 1] = _px[src + 1];
                                buf[dst + 2] = _px[src + 2];
                            }
                            // Alpha always comes from the source, so semi-transparent edge pixels
                            // keep their transparency in both the preview and the crop.
                            buf[dst + 3] = _px[src + 3];
                        }
                    }
                    Marshal.Copy(buf, 0, data.Scan0, buf.Length);
                }
                finally { bmp.UnlockBits(data); }
                return bmp;
            }

            /// <summary>
            /// Uses the same planning as BuildCrops, so the preview and the final crop agree. The
            /// overlay is null when no group is taken.
            /// </summary>
            private RegionView BuildView(Shape s, Color ink)
            {
                Rectangle output;
                bool[] accept;
                bool any = PlanRegion(s, out output, out accept);
                return new RegionView
                {
                    Key = s,
                    Ink = ink,
                    Output = output,
                    Overlay = any ? BuildPixels(output, accept, ink) : null
                };
            }

            private RegionView ViewFor(int i)
            {
                Color ink = i == _selected ? InkSelected : InkOther;
                while (_views.Count < _shapes.Count) _views.Add(null);
                // Trims entries left over after a deletion and frees their overlays.
                while (_views.Count > _shapes.Count)
                {
                    int last = _views.Count - 1;
                    if (_views[last] != null) _views[last].Dispose();
                    _views.RemoveAt(last);
                }

                RegionView view = _views[i];
                // Rebuilds when the enclosure at this index is a different object, or when a
                // selection change gave it a different ink. After an earlier enclosure is deleted,
                // every later index holds a different object, so those entries are rebuilt too.
                if (view == null || view.Key != _shapes[i] || view.Ink != ink)
                {
                    if (view != null) view.Dispose();
                    view = BuildView(_shapes[i], ink);
                    _views[i] = view;
                }
                return view;
            }

            private RegionView DragView()
            {
                // Every mouse move makes a new Shape, so during a rectangle drag the preview is
                // planned again on each repaint.
                if (_dragView == null || _dragView.Key != _dragShape)
                {
                    if (_dragView != null) _dragView.Dispose();
                    _dragView = BuildView(_dragShape, InkSelected);
                }
                return _dragView;
            }

            /// <summary>
            /// One bitmap per enclosure that takes at least one group, in placement order, with the
            /// original colours; enclosures that take nothing are skipped.
            /// </summary>
            public List<Bitmap> BuildCrops()
            {
                List<Bitmap> crops = new List<Bitmap>();
                foreach (Shape s in _shapes)
                {
                    Rectangle output;
                    bool[] accept;
                    if (PlanRegion(s, out output, out accept))
                        crops.Add(BuildPixels(output, accept, null));
                }
                return crops;
            }

            private void DrawOutline(Graphics g, Shape s, Pen pen)
            {
                // A null Poly means a rectangle enclosure, drawn from its bounds.
                if (s.Poly == null)
                {
                    RectangleF r = ToScreen(s.Bounds);
                    g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                    return;
                }
                PointF[] pts = new PointF[s.Poly.Length];
                for (int i = 0; i < pts.Length; i++) pts[i] = ToScreenPt(s.Poly[i]);
                // A polygon needs three points; two are drawn as a line, and a single point draws
                // nothing.
                if (pts.Length >= 3)
                    g.DrawPolygon(pen, pts);
                else if (pts.Length == 2)
                    g.DrawLine(pen, pts[0], pts[1]);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(BackColor);
                RectangleF imgRect = ImageRectOnScreen();
                // Nearest-neighbour keeps pixels crisp when enlarged; bicubic smooths the image
                // when it is shrunk.
                g.InterpolationMode = ViewScale >= 1f ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                // A white fill behind the image makes transparent pixels show as white.
                using (SolidBrush white = new SolidBrush(Color.White))
                {
                    g.FillRectangle(white, imgRect);
                }
                g.DrawImage(_img, imgRect);
                using (Pen border = new Pen(Color.FromArgb(120, 96, 40)))
                {
                    g.DrawRectangle(border, imgRect.X, imgRect.Y, imgRect.Width, imgRect.Height);
                }

                using (Font font = new Font("Meiryo UI", 9f, FontStyle.Bold))
                {
                    for (int i = 0; i < _shapes.Count; i++)
                    {
                        // ViewFor may rebuild the cache entry here, so painting is also what keeps
                        // _views in step with _shapes.
                        RegionView view = ViewFor(i);
                        RectangleF r = ToScreen(_shapes[i].Bounds);
                        bool selected = i == _selected;
                        Color ink = selected ? InkSelected : InkOther;

                        // The overlay is stretched over Output's on-screen rectangle at the
                        // image's scale, so the coloured groups sit exactly over the source
                        // pixels.
                        if (view.Overlay != null)
                            g.DrawImage(view.Overlay, ToScreen(view.Output));

                        if (selected)
                        {
                            using (SolidBrush fill = new SolidBrush(Color.FromArgb(28, ink)))
                            {
                                g.FillRectangle(fill, r);
                            }
                        }

                        // 切り出し範囲が囲いと違うときは点線で示す
                        if (view.Output != _shapes[i].Bounds)
                        {
                            RectangleF o = ToScreen(view.Output);
                            using (Pen dot = new Pen(Color.FromArgb(170, ink), 1.4f) { DashStyle = DashStyle.Dot })
                            {
                                g.DrawRectangle(dot, o.X, o.Y, o.Width, o.Height);
                            }
                        }

                        using (Pen pen = new Pen(ink, selected ? 3.4f : 2f))
                        {
                            DrawOutline(g, _shapes[i], pen);
                        }

                        // One enclosure is labelled as a cut; several are numbered from 1,
                        // matching the split count in the hint.
                        string label = _shapes.Count > 1 ? (i + 1).ToString() : "切り取り";
                        SizeF size = g.MeasureString(label, font);
                        // The label tag is placed at the top-left corner of the enclosure's
                        // bounds.
                        RectangleF tag = new RectangleF(r.X + 2f, r.Y + 2f, size.Width + 6f, size.Height + 2f);
                        using (SolidBrush back = new SolidBrush(Color.FromArgb(235, ink)))
                        {
                            g.FillRectangle(back, tag);
                        }
                        using (SolidBrush text = new SolidBrush(selected ? Color.Black : Color.White))
                        {
                            g.DrawString(label, font, text, tag.X + 3f, tag.Y + 1f);
                        }
                    }
                }

                // During a freehand drag only the lasso is drawn, and painting stops here.
                if (_drawing && Freehand)
                {
                    DrawLasso(g);
                    return;
                }
                if (_drawing && _dragShape != null)
                {
                    RegionView view = DragView();
                    if (view.Overlay != null)
                        g.DrawImage(view.Overlay, ToScreen(view.Output));
                    using (Pen pen = new Pen(InkSelected, 2.2f) { DashStyle = DashStyle.Dash })
                    {
                        DrawOutline(g, _dragShape, pen);
                    }
                }
            }

            // 描きかけの自由囲い。閉じられる位置なら中身を薄く塗り、始点の丸を緑にする。
            private void DrawLasso(Graphics g)
            {
                if (_dragPts.Count == 0) return;

                PointF[] pts = new PointF[_dragPts.Count];
                for (int i = 0; i < pts.Length; i++) pts[i] = ToScreenPt(_dragPts[i]);

                // The closing fill and the dotted segment back to the start appear only while
                // releasing the button would close the outline.
                if (pts.Length >= 3 && _lassoSnapped)
                {
                    using (SolidBrush fill = new SolidBrush(Color.FromArgb(48, InkSelected)))
                    {
                        g.FillPolygon(fill, pts);
                    }
                    using (Pen close = new Pen(SnapOk, 1.8f) { DashStyle = DashStyle.Dot })
                    {
                        g.DrawLine(close, pts[pts.Length - 1], pts[0]);
                    }
                }
                if (pts.Length >= 2)
                {
                    using (Pen pen = new Pen(InkSelected, 2.2f) { DashStyle = DashStyle.Dash })
                    {
                        g.DrawLines(pen, pts);
                    }
                }

                // The circle marks the start point that the stroke has to return to.
                PointF start = pts[0];
                using (SolidBrush dot = new SolidBrush(_lassoSnapped ? SnapOk : InkSelected))
                {
                    g.FillEllipse(dot, start.X - 5f, start.Y - 5f, 10f, 10f);
                }
                using (Pen ring = new Pen(Color.White, 1.5f))
                {
                    g.DrawEllipse(ring, start.X - 5f, start.Y - 5f, 10f, 10f);
                }
            }

            /// <summary>
            /// Disposes only the overlays that the previews own; _img is left alone because Ask
            /// disposes it.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    foreach (RegionView view in _views)
                    {
                        if (view != null) view.Dispose();
                    }
                    _views.Clear();
                    if (_dragView != null)
                    {
                        _dragView.Dispose();
                        _dragView = null;
                    }
                }
                base.Dispose(disposing);
            }

            protected override void OnMouseEnter(EventArgs e)
            {
                base.OnMouseEnter(e);
                // Taking focus when the pointer enters lets the wheel and Delete reach the canvas
                // without a click.
                Focus();
            }

            // カーソル位置を中心に拡大／縮小
            protected override void OnMouseWheel(MouseEventArgs e)
            {
                // Each notch zooms by 1.2 or 1/1.2 within ZoomMin and ZoomMax; at a limit nothing
                // changes and the method returns.
                float factor = e.Delta > 0 ? 1.2f : 1f / 1.2f;
                float next = Math.Max(ZoomMin, Math.Min(ZoomMax, _zoom * factor));
                if (Math.Abs(next - _zoom) < 0.0001f) return;

                float oldScale = FitScale() * _zoom;
                float newScale = FitScale() * next;
                // dx and dy are the cursor's offset from the image centre. Example: dx 100 zooming
                // by 1.2 moves the pan by 100 - 120 = -20, so the point under the cursor stays
                // where it was.
                float dx = e.X - (ClientSize.Width / 2f + _panX);
                float dy = e.Y - (ClientSize.Height / 2f + _panY);
                _panX += dx - dx * (newScale / oldScale);
                _panY += dy - dy * (newScale / oldScale);
                _zoom = next;
                Invalidate();
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                Focus();
                if (e.Button == MouseButtons.Right)
                {
                    // A right drag pans until the right button is released.
                    _panning = true;
                    _panStart = e.Location;
                    Cursor = Cursors.SizeAll;
                    return;
                }
                if (e.Button != MouseButtons.Left) return;

                // The start point is clamped to the image, so every enclosure lies within the
                // image's pixel edges.
                _drawing = true;
                _dragStartImg = ClampToImage(ToImage(e.Location));
                _dragPts.Clear();
                _dragShape = null;
                _lassoSnapped = false;
                // Freehand collects points; rectangle mode starts with a zero-size shape that
                // grows as the mouse moves.
                if (Freehand)
                    _dragPts.Add(_dragStartImg);
                else
                    _dragShape = Shape.FromRect(new Rectangle(_dragStartImg, Size.Empty));
                Invalidate();
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                if (_panning)
                {
                    // The pan moves by the change since the last event, and the start point is
                    // reset each time.
                    _panX += e.X - _panStart.X;
                    _panY += e.Y - _panStart.Y;
                    _panStart = e.Location;
                    Invalidate();
                    return;
                }
                if (!_drawing) return;

                Point p = ClampToImage(ToImage(e.Location));
                if (Freehand)
                {
                    // A point equal to the previous one is skipped, so LassoMinPts counts only
                    // distinct points.
                    if (_dragPts.Count > 0 && _dragPts[_dragPts.Count - 1] == p) return;
                    _dragPts.Add(p);
                    if (_dragPts.Count > LassoMinPts)
                    {
                        PointF start = ToScreenPt(_dragPts[0]);
                        // The distance uses the raw cursor position in screen pixels, so closing
                        // takes the same hand movement at any zoom.
                        float dx = e.X - start.X;
                        float dy = e.Y - start.Y;
                        _lassoSnapped = Math.Sqrt(dx * dx + dy * dy) <= SnapDistPx;
                    }
                    else
                    {
                        _lassoSnapped = false;
                    }
                }
                else
                {
                    // The rectangle is built from the smaller and larger coordinates, so dragging
                    // in any direction works.
                    _dragShape = Shape.FromRect(Rectangle.FromLTRB(
                        Math.Min(_dragStartImg.X, p.X), Math.Min(_dragStartImg.Y, p.Y),
                        Math.Max(_dragStartImg.X, p.X), Math.Max(_dragStartImg.Y, p.Y)));
                }
                Invalidate();
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Right)
                {
                    if (_panning)
                    {
                        _panning = false;
                        Cursor = Cursors.Default;
                    }
                    return;
                }
                if (e.Button != MouseButtons.Left || !_drawing) return;

                _drawing = false;
                if (Freehand)
                {
                    // Only a closed outline becomes an enclosure. A stroke longer than two points
                    // released away from the start is thrown away, and the selection is left
                    // unchanged.
                    Shape shape = _lassoSnapped && _dragPts.Count >= LassoMinPts ? Shape.FromPoly(_dragPts) : null;
                    if (shape != null && shape.Bounds.Width >= 3 && shape.Bounds.Height >= 3)
                    {
                        _shapes.Add(shape);
                        _selected = _shapes.Count - 1;
                        RegionsChanged?.Invoke(this, EventArgs.Empty);
                    }
                    else if (_dragPts.Count <= 2)
                    {
                        // A press with at most two points is treated as a click and selects the
                        // enclosure under the cursor, or clears the selection.
                        _selected = HitTestRegion(e.Location);
                    }
                }
                else
                {
                    Rectangle r = _dragShape == null ? Rectangle.Empty : _dragShape.Bounds;
                    // Rectangles smaller than 3 pixels in either direction are treated as clicks,
                    // not enclosures.
                    if (_dragShape != null && r.Width >= 3 && r.Height >= 3)
                    {
                        _shapes.Add(_dragShape);
                        _selected = _shapes.Count - 1;
                        RegionsChanged?.Invoke(this, EventArgs.Empty);
                    }
                    else
                    {
                        // Clicking off every enclosure returns -1 and clears the selection.
                        _selected = HitTestRegion(e.Location);
                    }
                }

                // Clears all drag state so the next press starts fresh.
                _dragShape = null;
                _dragPts.Clear();
                _lassoSnapped = false;
                if (_dragView != null)
                {
                    _dragView.Dispose();
                    _dragView = null;
                }
                Invalidate();
            }

            /// <summary>
            /// Delete and Backspace count as input keys so that they reach OnKeyDown here.
            /// </summary>
            protected override bool IsInputKey(Keys keyData)
            {
                return keyData == Keys.Delete || keyData == Keys.Back || base.IsInputKey(keyData);
            }

            protected override void OnKeyDown(KeyEventArgs e)
            {
                base.OnKeyDown(e);
                // Removes the selected enclosure and clears the selection; ViewFor frees and
                // rebuilds the shifted cache entries on the next paint.
                if ((e.KeyCode == Keys.Delete || e.KeyCode == Keys.Back) && _selected >= 0)
                {
                    _shapes.RemoveAt(_selected);
                    _selected = -1;
                    RegionsChanged?.Invoke(this, EventArgs.Empty);
                    Invalidate();
                    e.Handled = true;
                }
            }

            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                // FitScale depends on the client size, so the view is redrawn whenever the canvas
                // is resized.
                Invalidate();
            }

            /// <summary>囲い1つ。Poly が null なら矩形、そうでなければ自由（多角形）。</summary>
            private sealed class Shape
            {
                /// <summary>
                /// Outline points in image pixel-edge coordinates, or null for a rectangle.
                /// </summary>
                public Point[] Poly;
                /// <summary>
                /// Pixel bounds with exclusive right and bottom edges; Contains and the mask both
                /// index from Bounds.X and Bounds.Y.
                /// </summary>
                public Rectangle Bounds;
                /// <summary>
                /// Inside/outside table for a polygon, built on first use; it assumes Poly and
                /// Bounds are not changed after that.
                /// </summary>
                private bool[] _mask;

                public static Shape FromRect(Rectangle r)
                {
                    return new Shape { Bounds = r };
                }

                /// <summary>
                /// The points are copied, so clearing the caller's list after the shape is made
                /// does not affect it. Adding 1 to the maximum gives exclusive edges.
                /// </summary>
                public static Shape FromPoly(IList<Point> pts)
                {
                    int minX = int.MaxValue, minY = int.MaxValue;
                    int maxX = int.MinValue, maxY = int.MinValue;
                    foreach (Point p in pts)
                    {
                        if (p.X < minX) minX = p.X;
                        if (p.X > maxX) maxX = p.X;
                        if (p.Y < minY) minY = p.Y;
                        if (p.Y > maxY) maxY = p.Y;
                    }
                    Point[] copy = new Point[pts.Count];
                    pts.CopyTo(copy, 0);
                    return new Shape { Poly = copy, Bounds = Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1) };
                }

                public bool Contains(int x, int y)
                {
                    // Points outside the bounds are rejected first, so the mask is only indexed
                    // within its own size.
                    if (x < Bounds.Left || x >= Bounds.Right || y < Bounds.Top || y >= Bounds.Bottom) return false;
                    if (Poly == null) return true;
                    // Row-major lookup: the pixel (x, y) sits at (y - top) * width + (x - left).
                    return Mask()[(y - Bounds.Y) * Bounds.Width + (x - Bounds.X)];
                }

                // 多角形の内側を塗った画像から、内外の表を作る（初回だけ）
                private bool[] Mask()
                {
                    // The mask is built once per shape and reused by every later Contains call.
                    if (_mask != null) return _mask;

                    int w = Math.Max(1, Bounds.Width);
                    int h = Math.Max(1, Bounds.Height);
                    bool[] mask = new bool[w * h];
                    using (Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                    {
                        using (Graphics g = Graphics.FromImage(bmp))
                        {
                            // The polygon is filled in white on black with antialiasing off, then
                            // read back as a bitmap.
                            g.Clear(Color.Black);
                            g.SmoothingMode = SmoothingMode.None;
                            Point[] local = new Point[Poly.Length];
                            for (int i = 0; i < Poly.Length; i++)
                                local[i] = new Point(Poly[i].X - Bounds.X, Poly[i].Y - Bounds.Y);
                            using (SolidBrush white = new SolidBrush(Color.White))
                            {
                                g.FillPolygon(white, local);
                            }
                        }

                        BitmapData data = bmp.LockBits(new Rectangle(0, 0, w, h),
                            ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                        try
                        {
                            byte[] row = new byte[data.Stride];
                            for (int y = 0; y < h; y++)
                            {
                                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, data.Stride);
                                for (int x = 0; x < w; x++)
                                    mask[y * w + x] = row[x * 4] >= 128;
                            }
                        }
                        finally { bmp.UnlockBits(data); }
                    }
                    _mask = mask;
                    return _mask;
                }
            }

            /// <summary>囲い1つぶんの表示用の塗り（色を付けた採る塊）と切り出し範囲。</summary>
            private sealed class RegionView
            {
                /// <summary>
                /// The cache entry is valid only while Key is the same enclosure object and Ink
                /// matches the colour wanted.
                /// </summary>
                public Shape Key;
                public Color Ink;
                /// <summary>
                /// Crop rectangle in image pixels; the overlay is drawn stretched over it.
                /// </summary>
                public Rectangle Output;
                public Bitmap Overlay;

                /// <summary>
                /// Frees only the overlay bitmap; Key refers to an enclosure that the canvas still
                /// holds in _shapes.
                /// </summary>
                public void Dispose()
                {
                    if (Overlay != null)
                    {
                        Overlay.Dispose();
                        Overlay = null;
                    }
                }
            }
        }
    }
}
