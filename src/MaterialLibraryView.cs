/*
 * Lists the PNG files under a folder as fixed-size thumbnail tiles in a scrolling grid, with
 * click, Shift and Ctrl selection, hover tracking and a preview on right click. Load fills the
 * path list, sorts it, and restores selection and scroll only when the same root and subfolder
 * setting are loaded again. Layout is recomputed from the tile size, Pad and the client width each
 * time it is needed, so the scroll offset, the scroll bar, hit testing and painting all use the
 * same geometry. Painting queues thumbnails for visible tiles; thread-pool workers build them,
 * store them under a shared lock and ask the UI thread to repaint. Changing TileSize or reloading
 * discards every thumbnail so the next paint rebuilds them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace RallaDor
{
    /// <summary>
    /// フォルダ内の素材を自動でサムネイル化して並べ、選択・プレビューする一覧コントロール。
    /// クリックで選択、右クリックでプレビュー。素材数が多くても見やすい固定サイズ表示。
    /// </summary>
    public class MaterialLibraryView : Control
    {
        /// <summary>
        /// BackDark is the control background that OnPaint clears to; SelLine draws the selection
        /// frame, the mark square and the selected item's name, HotLine the hover frame, and
        /// NameFore the other names.
        /// </summary>
        private static readonly Color BackDark = Color.FromArgb(26, 18, 0);
        /// <summary>サムネイルの背景。</summary>
        private static readonly Color TileBack = Color.White;
        private static readonly Color SelLine = Color.FromArgb(245, 196, 0);
        private static readonly Color HotLine = Color.FromArgb(255, 140, 0);
        private static readonly Color NameFore = Color.FromArgb(200, 168, 74);
        /// <summary>
        /// Gap in pixels around the grid, between tiles and below each row; every layout formula
        /// below adds it.
        /// </summary>
        private const int Pad = 6;

        /// <summary>並び順の比較子。既定の名前順で並べたあとに適用する。</summary>
        public Comparison<string> Sort { get; set; }

        /// <summary>ファイル名順の既定の比較。名前が同じ場合はフルパスで並べる。</summary>
        public static int CompareByName(string a, string b)
        {
            // File names are compared first, so files from different subfolders interleave by
            // name; equal names fall back to the full path so the order is fixed.
            int c = string.Compare(Path.GetFileName(a), Path.GetFileName(b),
                StringComparison.OrdinalIgnoreCase);
            return c != 0 ? c : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>スクロールを末尾へ移す。</summary>
        public void ScrollToBottom()
        {
            // ContentHeight is beyond the largest offset, and ClampScroll cuts it to content
            // height minus client height, or 0 when everything fits.
            _scroll = ContentHeight;
            ClampScroll();
            Invalidate();
        }

        /// <summary>
        /// Full paths in display order; _selected, _hover and _multi hold indices into this list,
        /// so they are reset or remapped whenever it is rebuilt.
        /// </summary>
        private readonly List<string> _files = new List<string>();
        /// <summary>
        /// Finished thumbnails keyed by path, disposed by DropThumbs; worker threads write here, so
        /// every access is under _lock.
        /// </summary>
        private readonly Dictionary<string, Bitmap> _thumbs = new Dictionary<string, Bitmap>();
        /// <summary>
        /// Paths already queued for a worker, so the same file is not queued twice before its
        /// result arrives.
        /// </summary>
        private readonly HashSet<string> _pending = new HashSet<string>();
        private readonly object _lock = new object();
        /// <summary>
        /// Tile side in pixels, kept in 48–200 by TileSize.
        /// </summary>
        private int _tile = 84;
        /// <summary>
        /// Anchor index for Shift ranges and the item whose name is highlighted; -1 means none, and
        /// it can point at an item that a Ctrl click removed from _multi.
        /// </summary>
        private int _selected = -1;
        private int _hover = -1;
        /// <summary>
        /// Vertical pixel offset of the content; TileRect subtracts it from every tile's y.
        /// </summary>
        private int _scroll;
        private readonly HashSet<int> _multi = new HashSet<int>();   // 複数選択
        /// <summary>
        /// Set in Dispose so that workers finishing afterwards dispose their bitmap and skip the
        /// repaint.
        /// </summary>
        private bool _disposing;
        /// <summary>最後に読み込んだ対象。同じなら再読み込みで選択を引き継ぐ。</summary>
        private string _loadedRoot;
        /// <summary>
        /// Subfolder setting of the last Load; with _loadedRoot it decides whether the next Load
        /// keeps the selection.
        /// </summary>
        private bool _loadedSub;

        /// <summary>縦スクロールバー。</summary>
        private readonly VScrollBar _bar = new VScrollBar { Dock = DockStyle.Right };

        public MaterialLibraryView()
        {
            BackColor = BackDark;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // The bar's value is used directly as the pixel offset, because UpdateScrollBar sets
            // its range in pixels.
            _bar.Scroll += (s, e) => { _scroll = e.NewValue; Invalidate(); };
            Controls.Add(_bar);
        }

        /// <summary>スクロールバーを除いた、サムネイルを並べる幅。</summary>
        private int ViewWidth => Math.Max(1, ClientSize.Width - _bar.Width);

        /// <summary>
        /// Sizes the bar in pixels: Maximum is the content height (at least one page) and
        /// LargeChange one page; with content 1000 and client 400, Value is set to at most 600, and
        /// the bar is disabled when the content fits.
        /// </summary>
        private void UpdateScrollBar()
        {
            int page = Math.Max(1, ClientSize.Height);
            int total = Math.Max(ContentHeight, page);
            _bar.Minimum = 0;
            _bar.Maximum = total;
            _bar.LargeChange = page;
            _bar.SmallChange = Math.Max(1, RowHeight / 2);
            _bar.Enabled = ContentHeight > page;
            _bar.Value = Math.Max(0, Math.Min(_scroll, total - page));
        }

        /// <summary>タイルサイズ（一辺のピクセル。48〜200）。</summary>
        public int TileSize
        {
            get => _tile;
            set
            {
                // Out-of-range sizes are clamped, e.g. 300 becomes 200 and 10 becomes 48; an
                // unchanged size returns early so thumbnails are not discarded for nothing.
                int v = Math.Max(48, Math.Min(200, value));
                if (v == _tile) return;
                _tile = v;
                // Existing thumbnails were built at the old size, so they are dropped and the next
                // paint queues new ones.
                DropThumbs();
                Invalidate();
            }
        }

        /// <summary>表示している素材の件数。</summary>
        public int Count => _files.Count;

        /// <summary>選択中のファイル絶対パス（無ければ null）。</summary>
        public string SelectedPath =>
            _selected >= 0 && _selected < _files.Count ? _files[_selected] : null;

        /// <summary>複数選択中の絶対パス一覧（表示順）。</summary>
        public List<string> SelectedPaths =>
            _multi.Where(i => i >= 0 && i < _files.Count).OrderBy(i => i).Select(i => _files[i]).ToList();

        /// <summary>複数選択の件数。</summary>
        public int SelectedCount => _multi.Count;

        /// <summary>現在表示している全ファイルのフルパス（表示順）。</summary>
        public List<string> AllPaths => new List<string>(_files);

        /// <summary>印を付ける素材かどうか。真ならタイルの右上に印を描く。</summary>
        public Func<string, bool> HasMarkTag { get; set; }

        /// <summary>削除の予約がある素材かどうか。真ならタイルに×印を描く。</summary>
        public Func<string, bool> PendingDeleteMark { get; set; }

        /// <summary>更新の予約がある素材に、更新後の名前を「→」つきで添える。</summary>
        public Func<string, string> PendingRenameMark { get; set; }

        /// <summary>フォルダ内の PNG を読み込む。filter で絞り込める。</summary>
        public void Load(string root, bool includeSubfolders, Func<string, bool> filter = null)
        {
            // 同じ対象の再読み込みでは、選択とスクロール位置を引き継ぐ。
            // 別のフォルダへ開き直した時は引き継がない。
            bool keeping = _loadedRoot != null && string.Equals(_loadedRoot, root ?? "", StringComparison.OrdinalIgnoreCase)
                           && _loadedSub == includeSubfolders;
            // Captured as paths before the list is cleared, because indices change with the new
            // contents while paths stay valid.
            var keepPaths = keeping ? SelectedPaths : null;
            var keepPath = keeping ? SelectedPath : null;
            int keepScroll = _scroll;

            _files.Clear();
            _multi.Clear();
            _selected = -1;
            _hover = -1;
            _scroll = 0;
            // Even a reload of the same folder drops every thumbnail, so all of them are rebuilt.
            DropThumbs();

            // A null root is stored as an empty string, so two loads with null count as the same
            // target.
            _loadedRoot = root ?? "";
            _loadedSub = includeSubfolders;
            // A missing or empty root leaves the list empty, and OnPaint then shows the empty-list
            // message.
            if (!string.IsNullOrEmpty(root) && Directory.Exists(root))
            {
                // Access and I/O errors while listing are swallowed so Load does not throw.
                try
                {
                    // ゴミ箱へ移した素材は一覧に出さない。読めないサブフォルダは飛ばす。
                    var found = MaterialFolders.PngFiles(root, includeSubfolders)
                        .Where(f => !MaterialTrash.IsPathInTrash(f));
                    if (filter != null)
                        found = found.Where(filter);
                    // The listing is lazy, so the trash check and the filter run while items are
                    // added here.
                    _files.AddRange(found);
                    // Name order is applied first; a custom Sort, when set, then reorders the
                    // result.
                    _files.Sort(CompareByName);
                    if (Sort != null) _files.Sort(Sort);
                }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }
            }

            // Selected paths that still exist get their new indices; paths that are gone are
            // simply dropped.
            if (keeping)
            {
                if (keepPaths != null && keepPaths.Count > 0)
                {
                    // Keyed case-insensitively, matching the way the root is compared.
                    var index = new Dictionary<string, int>(_files.Count, StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < _files.Count; i++) index[_files[i]] = i;
                    foreach (var p in keepPaths)
                        if (index.TryGetValue(p, out int i)) _multi.Add(i);
                    // The previous anchor is kept if it is still listed, otherwise the lowest
                    // restored index; e.g. restored indices {7, 3} with the anchor gone gives 3.
                    if (keepPath != null && index.TryGetValue(keepPath, out int s)) _selected = s;
                    else if (_multi.Count > 0) _selected = _multi.Min();
                }
                // The old offset is clamped because the new list may be shorter.
                _scroll = keepScroll;
                ClampScroll();
            }
            Invalidate();
            // Raised after every load, even with no change, so listeners always refresh.
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>スクロールを先頭へ戻す。</summary>
        public void ScrollToTop()
        {
            _scroll = 0;
            ClampScroll();
            Invalidate();
        }

        /// <summary>すべて選択する。</summary>
        public void SelectAll()
        {
            // An empty list changes nothing and raises no event.
            if (_files.Count == 0) return;
            _multi.Clear();
            for (int i = 0; i < _files.Count; i++) _multi.Add(i);
            // An existing anchor is kept; only a missing one moves to the first item.
            if (_selected < 0) _selected = 0;
            Invalidate();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>フルパスを指定して、その項目を選択し見える位置へ移動する。
        /// 一覧の外から選ぶときに使う。一覧に無ければ何もしない。</summary>
        public void SelectPath(string path) => SelectPath(path, center: true);

        /// <summary>中央へ寄せるかを選べる選択。center=false は画面内にあるうちは
        /// スクロールしない。</summary>
        public void SelectPath(string path, bool center)
        {
            // Matches with the list's default string equality, so the path must match in case as
            // well.
            int index = _files.IndexOf(path);
            if (index < 0) return;
            _multi.Clear(); _multi.Add(index);
            _selected = index;
            // The row and its current on-screen top decide whether the view needs to move.
            int row = index / Columns;
            int top = Pad + row * RowHeight - _scroll;
            if (center || top < 0 || top + RowHeight > ClientSize.Height)
                _scroll = Math.Max(0, row * RowHeight - (ClientSize.Height - RowHeight) / 2);
            ClampScroll();
            Invalidate();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>マウスが乗っている素材のフルパス（外れていれば null）。</summary>
        public string HoverPath => _hover >= 0 && _hover < _files.Count ? _files[_hover] : null;

        /// <summary>
        /// Raised by Load, SelectAll, SelectPath and left clicks that change the selection; it
        /// carries no data, so listeners read SelectedPath or SelectedPaths.
        /// </summary>
        public event EventHandler SelectionChanged;
        /// <summary>マウスが乗る素材が変わった。</summary>
        public event EventHandler HoverChanged;
        /// <summary>
        /// Raised on a double click over a tile; it carries no path.
        /// </summary>
        public event EventHandler ItemActivated;

        /// <summary>
        /// Whole tiles that fit beside the scroll bar; e.g. view width 400, tile 84, Pad 6 gives
        /// (400 - 6) / 90 = 4, and never fewer than 1.
        /// </summary>
        private int Columns => Math.Max(1, (ViewWidth - Pad) / (_tile + Pad));
        /// <summary>タイルの下にファイル名を表示するか。</summary>
        public bool ShowNames { get; set; }
        /// <summary>
        /// One line of text plus 2 px when names are shown, otherwise 0.
        /// </summary>
        private int NameArea => ShowNames ? Font.Height + 2 : 0;
        private int RowHeight => _tile + NameArea + Pad;
        /// <summary>
        /// Rounds up, e.g. 10 files in 4 columns give 3 rows.
        /// </summary>
        private int RowCount => (_files.Count + Columns - 1) / Columns;
        /// <summary>
        /// Each row already ends with a Pad; the extra Pad is the top margin.
        /// </summary>
        private int ContentHeight => RowCount * RowHeight + Pad;

        /// <summary>
        /// Returns only the image square in client coordinates after scrolling; the name line below
        /// it is not included.
        /// </summary>
        private Rectangle TileRect(int index)
        {
            int c = index % Columns, r = index / Columns;
            return new Rectangle(Pad + c * (_tile + Pad), Pad + r * RowHeight - _scroll, _tile, _tile);
        }

        /// <summary>
        /// Tests only the visible range; points in the gaps between tiles return -1.
        /// </summary>
        private int HitTest(Point p)
        {
            int first = FirstVisible(), last = LastVisible();
            for (int i = first; i <= last; i++)
            {
                var r = TileRect(i);
                // 名前の行もクリックの範囲に含める。
                r.Height += NameArea;
                if (r.Contains(p)) return i;
            }
            return -1;
        }

        /// <summary>
        /// First item of the topmost partly visible row; e.g. offset 250, RowHeight 90, 4 columns
        /// gives row 2, index 8.
        /// </summary>
        private int FirstVisible() => Math.Max(0, (_scroll / RowHeight) * Columns);
        /// <summary>
        /// Runs one row past the bottom edge to cover partly visible rows, capped at the last item;
        /// an empty list gives -1, so loops over the range do not run.
        /// </summary>
        private int LastVisible() =>
            Math.Min(_files.Count - 1, ((_scroll + ClientSize.Height) / RowHeight + 1) * Columns - 1);

        private void ClampScroll()
        {
            // Largest offset that still fills the view, or 0 when the content is shorter than the
            // view.
            int max = Math.Max(0, ContentHeight - ClientSize.Height);
            _scroll = Math.Max(0, Math.Min(max, _scroll));
            UpdateScrollBar();
        }

        /// <summary>
        /// Queues a worker for each visible path that is neither built nor pending; the check and
        /// the add share one lock so a finishing worker cannot interleave.
        /// </summary>
        private void RequestThumbs()
        {
            int first = FirstVisible(), last = LastVisible();
            for (int i = first; i <= last; i++)
            {
                string path = _files[i];
                lock (_lock)
                {
                    if (_thumbs.ContainsKey(path) || _pending.Contains(path)) continue;
                    _pending.Add(path);
                }
                ThreadPool.QueueUserWorkItem(MakeThumb, path);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread; the tile size is read once so the result can later be
        /// compared with the current size.
        /// </summary>
        private void MakeThumb(object state)
        {
            string path = (string)state;
            int tile = _tile;
            Bitmap thumb = null;
            try
            {
                using (var src = new Bitmap(path))
                {
                    // Fits the image in the tile and keeps its aspect ratio; e.g. 300x150 into 84
                    // gives scale 0.28 and 84x42, never below 1 px.
                    double s = Math.Min((double)tile / src.Width, (double)tile / src.Height);
                    int w = Math.Max(1, (int)(src.Width * s)), h = Math.Max(1, (int)(src.Height * s));
                    thumb = new Bitmap(w, h);
                    using (var g = Graphics.FromImage(thumb))
                    {
                        g.Clear(Color.Transparent);
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(src, new Rectangle(0, 0, w, h));
                    }
                }
            }
            catch (Exception) { thumb = null; }

            // A file that failed to load is neither stored nor pending afterwards, so the next
            // paint queues it again.
            lock (_lock)
            {
                _pending.Remove(path);
                // The control was disposed while this worker ran, so the bitmap has no owner and
                // is freed here.
                if (_disposing)
                {
                    thumb?.Dispose();
                    return;
                }
                // A thumb built before a TileSize change is dropped, so the next paint builds it
                // again at the new size.
                if (thumb != null && tile == _tile) _thumbs[path] = thumb;
                else thumb?.Dispose();
            }
            try
            {
                // Invalidate is posted to the UI thread with BeginInvoke; the catch covers the
                // handle going away between the check and the call.
                if (IsHandleCreated && !_disposing)
                    BeginInvoke(new Action(() => Invalidate()));
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Only finished thumbnails are freed; queued workers still run and are sorted out by the
        /// size and dispose checks in MakeThumb.
        /// </summary>
        private void DropThumbs()
        {
            lock (_lock)
            {
                foreach (var t in _thumbs.Values) t.Dispose();
                _thumbs.Clear();
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Only the sign of Delta is used, so each event scrolls MouseWheelScrollLines times 20
            // px; with 3 lines a positive delta moves up 60 px.
            _scroll -= Math.Sign(e.Delta) * SystemInformation.MouseWheelScrollLines * 20;
            ClampScroll(); Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Hover changes repaint and raise HoverChanged only when the tile under the mouse
            // actually changes.
            int h = HitTest(e.Location);
            if (h != _hover) { _hover = h; Invalidate(); HoverChanged?.Invoke(this, EventArgs.Empty); }
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            if (_hover != -1) { _hover = -1; Invalidate(); HoverChanged?.Invoke(this, EventArgs.Empty); }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            if (e.Button == MouseButtons.Right)
            {
                int r = HitTest(e.Location);
                // A right click opens the preview without touching the selection.
                if (r >= 0) MaterialPreviewForm.Show(this, _files[r]);
            }
            else if (e.Button == MouseButtons.Left)
            {
                int idx = HitTest(e.Location);
                // A click on empty space clears the selection; when nothing is selected it returns
                // with no repaint and no event.
                if (idx < 0)
                {
                    if (_multi.Count == 0) return;
                    _multi.Clear(); _selected = -1;
                }
                else if ((ModifierKeys & Keys.Shift) == Keys.Shift && _selected >= 0)
                {
                    // Shift adds the range to the current selection without clearing it; anchor 2
                    // then clicking 5 adds 2 through 5 and moves the anchor to 5.
                    int a = Math.Min(_selected, idx), b = Math.Max(_selected, idx);
                    for (int i = a; i <= b; i++) _multi.Add(i);
                    _selected = idx;
                }
                else if ((ModifierKeys & Keys.Control) == Keys.Control)
                {
                    // Ctrl toggles one item, and the anchor moves to it even when it was just
                    // removed.
                    if (!_multi.Remove(idx)) _multi.Add(idx);
                    _selected = idx;
                }
                else
                {
                    _multi.Clear(); _multi.Add(idx); _selected = idx;
                }
                Invalidate();
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            if (HitTest(e.Location) >= 0) ItemActivated?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            // 素材が無いときは、スクロールバーを除いた領域の中央に案内を出す。
            if (_files.Count == 0)
            {
                // Still sized here so the bar is disabled while the list is empty.
                UpdateScrollBar();
                TextRenderer.DrawText(g, "素材がありません", Font, new Rectangle(0, 0, ViewWidth, ClientSize.Height),
                    Color.FromArgb(150, 120, 60), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                return;
            }

            // Clamped on each paint because a resize can change the largest offset; this also
            // keeps the bar in sync.
            ClampScroll();
            // Missing thumbnails are queued before drawing; until a worker finishes, those tiles
            // paint as blank white squares.
            RequestThumbs();

            using (var back = new SolidBrush(TileBack))
            using (var pen = new Pen(SelLine, 2.5f))
            using (var hot = new Pen(HotLine, 1.6f))
            {
                int first = FirstVisible(), last = LastVisible();
                for (int i = first; i <= last; i++)
                {
                    var tr = TileRect(i);
                    // Skips tiles from the extra row LastVisible includes when they lie fully off
                    // screen.
                    if (tr.Bottom < 0 || tr.Top > ClientSize.Height) continue;
                    g.FillRectangle(back, tr);
                    Bitmap t;
                    // Read under the lock because workers add entries at the same time.
                    lock (_lock) _thumbs.TryGetValue(_files[i], out t);
                    if (t != null)
                    {
                        // Thumbnails are smaller than the tile along one axis, so they are centred
                        // in it.
                        int x = tr.X + (tr.Width - t.Width) / 2;
                        int y = tr.Y + (tr.Height - t.Height) / 2;
                        g.DrawImage(t, x, y);
                    }
                    // 選択枠、なければホバー枠。
                    if (_multi.Contains(i)) g.DrawRectangle(pen, tr);
                    else if (i == _hover) g.DrawRectangle(hot, tr);
                    // 印（右上）。
                    if (HasMarkTag != null && HasMarkTag(_files[i]))
                    {
                        // 16 px square inset 2 px from the tile's top-right corner.
                        var r = new Rectangle(tr.Right - 18, tr.Top + 2, 16, 16);
                        using (var mark = new SolidBrush(SelLine)) g.FillRectangle(mark, r);
                        using (var mpen = new Pen(Color.Black, 1.5f)) g.DrawRectangle(mpen, r);
                    }
                    // 削除の予約は×印で示す。
                    if (PendingDeleteMark != null && PendingDeleteMark(_files[i]))
                    {
                        // The delete cross is drawn instead of the rename band, never together
                        // with it.
                        using (var cross = new Pen(Color.FromArgb(230, 40, 40), 3f))
                        {
                            g.DrawLine(cross, tr.Left + 3, tr.Top + 3, tr.Right - 3, tr.Bottom - 3);
                            g.DrawLine(cross, tr.Right - 3, tr.Top + 3, tr.Left + 3, tr.Bottom - 3);
                        }
                    }
                    else
                    {
                        // 更新の予約は下の帯に更新後の名前を出す。帯なので、名前の表示
                        // オフでもどう変わるか分かる。
                        string ren = PendingRenameMark != null ? PendingRenameMark(_files[i]) : null;
                        if (ren != null)
                        {
                            // A 16 px band over the bottom of the image square, so it stays
                            // visible with names off.
                            var band = new Rectangle(tr.Left, tr.Bottom - 16, tr.Width, 16);
                            using (var shade = new SolidBrush(Color.FromArgb(215, 30, 110, 40)))
                                g.FillRectangle(shade, band);
                            TextRenderer.DrawText(g, "→" + ren, Font, band, Color.White,
                                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter);
                        }
                    }
                    if (ShowNames)
                    {
                        // Widened by 2 px on each side so slightly longer names fit before the
                        // ellipsis.
                        var nameRect = new Rectangle(tr.X - 2, tr.Bottom + 1, tr.Width + 4, NameArea);
                        TextRenderer.DrawText(g, Path.GetFileNameWithoutExtension(_files[i]), Font, nameRect,
                            i == _selected ? SelLine : NameFore,
                            TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter);
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The flag is set before the thumbnails are dropped so workers finishing
                // afterwards discard their result.
                _disposing = true;
                DropThumbs();
            }
            base.Dispose(disposing);
        }
    }
}
