/*
 * Shows the file list as a strip of clickable thumbnails, and places speech bubbles, stamps and
 * material images on the canvas. A thread-pool worker decodes each file into a shared cache of
 * bitmaps fitted within 512×512, and each box then gets its own scaled copy built from that cache.
 * The cache is used by both the worker and the UI thread and is guarded by locking on itself. A
 * generation counter and a cancellation token make stale work from an earlier run drop its
 * results. New elements are sized from the image dimensions and the panel sliders, centred on the
 * last mouse position or cascaded from the image centre, and clamped inside the image. Panel
 * changes are pushed onto the selected element and saved as defaults, and the random tilt and size
 * are drawn around those saved defaults.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace RallaDor
{
    public partial class MainForm
    {
        /// <summary>
        /// Starts a thumbnail run for the whole file list. With forceReload every cached bitmap is
        /// dropped and re-decoded. Otherwise only uncached files are decoded, and when every file
        /// is already cached the boxes are rebuilt at once on the UI thread.
        /// </summary>
        private void RefreshThumbnails(bool forceReload = false)
        {
            if (!IsHandleCreated)
            {
                // BeginInvoke needs a window handle, so before the handle exists the call is
                // replayed once through a HandleCreated handler. The handler unsubscribes itself
                // so that it runs only once.
                bool deferredForce = forceReload;
                EventHandler onHandle = null;
                onHandle = (s, e) =>
                {
                    HandleCreated -= onHandle;
                    BeginInvoke((Action)(() => RefreshThumbnails(deferredForce)));
                };
                HandleCreated += onHandle;
                return;
            }

            // Cancels any earlier run and bumps the generation. Callbacks that an earlier run
            // already queued compare against their own generation and give up.
            _thumbCts?.Cancel();
            int myGen = Interlocked.Increment(ref _thumbGeneration);
            _thumbCts = new CancellationTokenSource();
            // Captured locally so the worker keeps this run's token even after a later call
            // replaces _thumbCts.
            var cts = _thumbCts;
            _thumbLoading = true;

            // With no files nothing is queued, and the loading flag is cleared again so that
            // HighlightThumbnail may scroll.
            if (_fileList.Count == 0)
            {
                _thumbLoading = false;
                _thumbPanel.Controls.Clear();
                HideThumbOverlay();
                return;
            }

            if (forceReload)
                lock (_thumbCache)
                {
                    // Disposes under the lock so that a worker still inside ScaleFromCache never
                    // draws a disposed bitmap.
                    foreach (var b in _thumbCache.Values) b?.Dispose();
                    _thumbCache.Clear();
                }

            int size = _trkThumbSize.Value;
            bool allCached;
            // The check is made under the lock because the worker of a cancelled run may still be
            // adding entries.
            lock (_thumbCache) allCached = _fileList.TrueForAll(p => _thumbCache.ContainsKey(p));

            if (allCached)
            {
                RebuildThumbControls(size);
                _thumbLoading = false;
                return;
            }

            _thumbPanel.SuspendLayout();
            var old = new Control[_thumbPanel.Controls.Count];
            _thumbPanel.Controls.CopyTo(old, 0);
            _thumbPanel.Controls.Clear();
            // Every box is disposed except the overlay label, which is kept so that
            // ShowThumbOverlay can reuse it.
            foreach (var c in old)
            {
                if (c == _thumbOverlay) continue;
                if (c is PictureBox pb) pb.Image = null;
                c.Dispose();
            }
            _thumbPanel.ResumeLayout(true);

            ShowThumbOverlay($"読み込み中... 0/{_fileList.Count}");

            // done is shared by ref with ProcessThumb, which increments it with Interlocked. total
            // is fixed at the start, so the progress text counts against the list as it was when
            // the run began.
            int total = _fileList.Count, done = 0;
            ThreadPool.QueueUserWorkItem(_ => {
                try
                {
                    int interval = 16;
                    var sw = new System.Diagnostics.Stopwatch();

                    // Walks a snapshot of the list, so that changes to _fileList during the run do
                    // not break the enumeration. Each index is looked up in the live list.
                    foreach (var cp in _fileList.ToArray())
                    {
                        if (cts.IsCancellationRequested) return;
                        int idx = _fileList.IndexOf(cp);
                        sw.Restart();
                        ProcessThumb(cp, idx, cts, myGen, size, ref done, total);
                        sw.Stop();

                        // Adapts the pause to the decode time as a running average: three quarters
                        // of the old value plus a quarter of the latest. For example, from 16 ms
                        // with an 80 ms decode the result is (48+80)/4 = 32 ms, clamped to 4–100
                        // ms.
                        interval = (interval * 3 + (int)sw.ElapsedMilliseconds) / 4;
                        interval = Math.Max(4, Math.Min(100, interval));

                        try { Thread.Sleep(interval); }
                        catch (ThreadInterruptedException) { return; }
                        if (cts.IsCancellationRequested) return;
                    }
                    if (cts.IsCancellationRequested) return;

                    try
                    {
                        // Runs only if no newer run has started; otherwise it would clear the
                        // newer run's loading flag and overlay while that run is still going.
                        BeginInvoke((Action)(() => {
                            if (_thumbGeneration != myGen) return;
                            _thumbLoading = false;
                            HideThumbOverlay();
                            HighlightThumbnail(_currentFileIdx);
                            RestoreStatus();
                        }));
                    }
                    catch { }
                }
                catch (OperationCanceledException) { }
            });
        }

        /// <summary>
        /// Decodes one file into a bitmap that fits within 512×512 at the file's aspect ratio, and
        /// caches it under its path. For example, 2000×1000 (aspect 2) gives 512×256, 1000×2000
        /// gives 256×512, and a square image gives 512×512. A file that fails to read or decode
        /// leaves no entry, so its box shows no image and the next refresh tries it again.
        /// </summary>
        private void EnsureCachedThumb(string cp)
        {
            // Returns early on a cache hit so that a file is not decoded twice. The lock is
            // released during decoding, so two threads can still decode the same path, which is
            // resolved below.
            lock (_thumbCache) if (_thumbCache.ContainsKey(cp)) return;

            Bitmap fitted = null;
            try
            {
                byte[] bytes = File.ReadAllBytes(cp);
                string ext = Path.GetExtension(cp).ToLower();
                Image src = null; WebP webp = null;
                try
                {
                    if (ext == ".webp") { webp = new WebP(); src = webp.Decode(bytes); }
                    else src = Image.FromStream(new MemoryStream(bytes), false, false);

                    float aspect = (float)src.Width / src.Height;
                    int fw = aspect > 1f ? 512 : Math.Max(1, (int)(512f * aspect));
                    int fh = aspect > 1f ? Math.Max(1, (int)(512f / aspect)) : 512;

                    fitted = new Bitmap(fw, fh, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    using (var g = Graphics.FromImage(fitted))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(src, 0, 0, fw, fh);
                    }
                }
                finally { src?.Dispose(); webp?.Dispose(); }
            }
            catch { fitted = null; }

            // Rechecks under the lock. If another thread cached the path meanwhile, this copy is
            // disposed, so exactly one bitmap per path stays in the cache.
            lock (_thumbCache)
            {
                if (!_thumbCache.ContainsKey(cp) && fitted != null)
                    _thumbCache[cp] = fitted;
                else
                    fitted?.Dispose();
            }
        }

        /// <summary>
        /// Drops and disposes one cached bitmap so that the next refresh decodes the file again.
        /// </summary>
        private void InvalidateThumbCache(string cp)
        {
            lock (_thumbCache)
            {
                if (_thumbCache.TryGetValue(cp, out var old))
                { old?.Dispose(); _thumbCache.Remove(cp); }
            }
        }

        /// <summary>
        /// Runs on the worker for one file: it makes sure the file is cached, builds a box-sized
        /// copy, and posts the box creation to the UI thread. The scaled bitmap is owned by this
        /// call until the box takes it, so every path that drops the box disposes it.
        /// </summary>
        private void ProcessThumb(string cp, int idx, CancellationTokenSource cts, int generation, int size, ref int done, int total)
        {
            EnsureCachedThumb(cp);
            if (cts.IsCancellationRequested) return;

            var scaled = ScaleFromCache(cp, size);
            // The count is taken here, on the worker, so each posted callback shows its own
            // progress number even when callbacks run late.
            int d = Interlocked.Increment(ref done);

            try
            {
                BeginInvoke((Action)(() => {
                    // A newer generation or a cancellation means this box belongs to a run whose
                    // controls have been cleared, so it is discarded.
                    if (_thumbGeneration != generation) { scaled?.Dispose(); return; }
                    if (cts.IsCancellationRequested) { scaled?.Dispose(); return; }

                    var pb = CreateThumbBox(idx, cp, size, scaled);
                    _thumbPanel.Controls.Add(pb);
                    // Keeps the progress overlay above the boxes as they are added.
                    _thumbOverlay?.BringToFront();

                    ShowStatus($"プレビュー読み込み中... {d}/{total}");
                    UpdateThumbOverlay($"読み込み中... {d}/{total}");
                    // Highlights only when the current file's own box arrives, instead of
                    // repainting every box each time.
                    if (idx == _currentFileIdx) HighlightThumbnail(_currentFileIdx);
                }));
            }
            catch (Exception) { scaled?.Dispose(); }
        }

        /// <summary>
        /// Tag carries the file index, which both HighlightThumbnail and the Paint handler compare
        /// against _currentFileIdx. The click handler uses the index captured at creation.
        /// </summary>
        private PictureBox CreateThumbBox(int idx, string path, int size, Bitmap image)
        {
            var pb = new PictureBox
            {
                Width = size,
                Height = size,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(30, 22, 0),
                BorderStyle = BorderStyle.None,
                Cursor = Cursors.Hand,
                Margin = new Padding(3),
                Tag = idx,
                Image = image
            };
            pb.Click += (s, e) => LoadImageByIndex(idx, false);
            pb.Paint += (s, e) => {
                var box = (PictureBox)s;
                if (box.Tag is int i && i == _currentFileIdx)
                {
                    // Draws a 3-pixel frame inset by one pixel so that it stays fully inside the
                    // box.
                    using (var pen = new Pen(Color.FromArgb(255, 200, 0), 3f))
                        e.Graphics.DrawRectangle(pen, 1, 1, box.Width - 3, box.Height - 3);
                }
            };
            // Each box has its own tooltip, which is released together with the box.
            var tip = new ToolTip();
            tip.SetToolTip(pb, Path.GetFileName(path));
            pb.Disposed += (s, e) => tip.Dispose();
            return pb;
        }

        /// <summary>
        /// Returns a new bitmap owned by the caller that fits within size×size, or null when the
        /// path has no cached bitmap. For example, a cached 512×256 bitmap at size 120 gives
        /// 120×60.
        /// </summary>
        private Bitmap ScaleFromCache(string path, int size)
        {
            Bitmap fitted;
            // The cached bitmap is read under the lock, so no other thread draws it at the same
            // time or disposes it meanwhile.
            lock (_thumbCache)
            {
                _thumbCache.TryGetValue(path, out fitted);
                if (fitted == null) return null;

                float aspect = (float)fitted.Width / fitted.Height;
                int w = aspect > 1f ? size : Math.Max(1, (int)(size * aspect));
                int h = aspect > 1f ? Math.Max(1, (int)(size / aspect)) : size;

                var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(fitted, 0, 0, w, h);
                }
                return bmp;
            }
        }

        /// <summary>
        /// Replaces every box at once, synchronously, from the cache. Files missing from the cache
        /// get boxes without an image.
        /// </summary>
        private void RebuildThumbControls(int size)
        {
            _thumbPanel.SuspendLayout();
            var old = new Control[_thumbPanel.Controls.Count];
            _thumbPanel.Controls.CopyTo(old, 0);
            _thumbPanel.Controls.Clear();
            foreach (var c in old)
            {
                if (c == _thumbOverlay) continue;
                if (c is PictureBox pb) pb.Image = null;
                c.Dispose();
            }

            for (int i = 0; i < _fileList.Count; i++)
            {
                string cp = _fileList[i];
                var bmp = ScaleFromCache(cp, size);
                _thumbPanel.Controls.Add(CreateThumbBox(i, cp, size, bmp));
            }
            _thumbPanel.ResumeLayout(true);
            _thumbOverlay?.BringToFront();
            HighlightThumbnail(_currentFileIdx);
        }

        /// <summary>
        /// Creates the label again if it was never made or was disposed. It is placed in the
        /// panel's parent and laid over the bottom 28 pixels of the panel, so the progress stays in
        /// view however the panel scrolls. The alpha of 160 makes the background partly
        /// see-through.
        /// </summary>
        private void ShowThumbOverlay(string msg)
        {
            if (_thumbOverlay == null || _thumbOverlay.IsDisposed)
                _thumbOverlay = new Label {
                    AutoSize = false,
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = Color.FromArgb(200, 168, 74),
                    BackColor = Color.FromArgb(160, 20, 14, 0),
                    Font = new Font("Meiryo UI", 9F),
                    Cursor = Cursors.Default
                };

            _thumbOverlay.Text = msg;

            var parent = _thumbPanel.Parent;
            if (parent != null && _thumbOverlay.Parent != parent)
            {
                _thumbOverlay.Parent?.Controls.Remove(_thumbOverlay);
                parent.Controls.Add(_thumbOverlay);
            }

            _thumbOverlay.Bounds = new Rectangle(
                _thumbPanel.Left,
                _thumbPanel.Bottom - 28,
                _thumbPanel.Width, 28);

            _thumbOverlay.BringToFront();
            _thumbOverlay.Visible = true;
        }

        private void UpdateThumbOverlay(string msg)
        {
            // Progress that arrives after the overlay was hidden is not written to it.
            if (_thumbOverlay != null && _thumbOverlay.Visible)
                _thumbOverlay.Text = msg;
        }

        private void HideThumbOverlay()
        {
            if (_thumbOverlay != null) _thumbOverlay.Visible = false;
        }

        /// <summary>
        /// Every box except the current one gets the normal background. Tag is cast to int, so each
        /// PictureBox in the panel must be a thumbnail box.
        /// </summary>
        private void HighlightThumbnail(int idx)
        {
            PictureBox active = null;
            foreach (Control c in _thumbPanel.Controls)
                if (c is PictureBox pb)
                {
                    pb.BackColor = (int)pb.Tag == idx
                    ? Color.FromArgb(80, 60, 0) : Color.FromArgb(30, 22, 0);
                    pb.Invalidate();
                    if ((int)pb.Tag == idx) active = pb;
                }

            // Scrolling is skipped while boxes are still arriving, so the view does not jump on
            // each insertion.
            if (!_thumbLoading && active != null)
                _thumbPanel.ScrollControlIntoView(active);
        }

        private void ResizeThumbnails(int size)
        {
            // While the background load runs, it is restarted at the new size instead, so its
            // boxes are not added on top of the rebuilt ones.
            if (_thumbLoading) { RefreshThumbnails(false); return; }
            RebuildThumbControls(size);
        }

        /// <summary>
        /// Adds a speech bubble. A template size is given in thousandths of the image width on both
        /// axes; for example, a 200×150 template on a 2000-pixel-wide image gives 400×300. Without
        /// a template, a blackout bar is 45%×8% of the image and other shapes are 22%×35%. Either
        /// way each side is at least 60.
        /// </summary>
        private void AddBubble()
        {
            if (!_canvas.HasImage) { ShowWarn("先に画像を読み込んでください"); return; }

            var b = new BubbleData();
            var mousePos = _canvas.GetLastMouseImagePos();
            b.Shape = GetSelectedShape();
            if (b.Shape == "blackout")
            {
                b.FillColor = Color.Black;
                b.TextColor = Color.White;
                b.OutlineColor = Color.Black;
                b.TextDirection = "horizontal";
            }
            ApplyPanelSettingsToBubble(b);
            b.Seed = NextSeed();

            Size img = _canvas.ImageSize;
            if (_templateSizeW > 0 && _templateSizeH > 0)
            {
                b.W = (int)Math.Round(_templateSizeW * img.Width / 1000f);
                b.H = (int)Math.Round(_templateSizeH * img.Width / 1000f);
            }
            else
            {
                b.W = b.Shape == "blackout" ? (int)(img.Width * 0.45) : (int)(img.Width * 0.22);
                b.H = b.Shape == "blackout" ? (int)(img.Height * 0.08) : (int)(img.Height * 0.35);
            }
            b.W = Math.Max(b.W, 60); b.H = Math.Max(b.H, 60);

            // Centres on the last mouse position when there is one. Otherwise it starts at the
            // image centre, shifted by 4% of the width per existing bubble, cycling every five, so
            // that repeated adds do not stack exactly. For example, with 2 bubbles on a 2000-wide
            // image the shift is 160.
            if (mousePos != null)
            {
                b.X = (int)(mousePos.Value.X - b.W / 2f);
                b.Y = (int)(mousePos.Value.Y - b.H / 2f);
            }
            else
            {
                int offset = (_canvas.Bubbles.Count % 5) * (int)(img.Width * 0.04);
                b.X = (int)(img.Width / 2f - b.W / 2f) + offset;
                b.Y = (int)(img.Height / 2f - b.H / 2f) + offset;
            }
            // Clamps inside the image. The outer Max wins when the element is larger than the
            // image, which pins it to 0.
            b.X = Math.Max(0, Math.Min(b.X, img.Width - b.W));
            b.Y = Math.Max(0, Math.Min(b.Y, img.Height - b.H));

            _canvas.AddBubble(b);
            _tabRight.SelectedTab = _tabBubble;
        }

        private void AddStamp()
        {
            if (!_canvas.HasImage) { ShowWarn("先に画像を読み込んでください"); return; }

            // The chosen stamp button is recognised only by its highlight background colour. When
            // none is highlighted, ★ is used.
            var activeBtn = _stampGrid.Controls.OfType<Button>()
                .FirstOrDefault(btn => btn.BackColor == Color.FromArgb(80, 60, 0));
            string chosen = activeBtn != null ? (string)activeBtn.Tag : "★";

            var b = new BubbleData();
            b.Type = "stamp";
            var mousePos = _canvas.GetLastMouseImagePos();
            b.StampChar = chosen;
            b.StampColor = HexToColor(ColorToHex(_btnStampColor.BackColor));
            b.StampSize = _trkStampSize.Value;
            // The stamp size is a relative value that the canvas converts to image pixels, and the
            // stamp is square.
            b.W = b.H = _canvas.RelToImagePixels(b.StampSize);

            Size img = _canvas.ImageSize;
            if (mousePos != null)
            {
                b.X = (int)(mousePos.Value.X - b.W / 2f);
                b.Y = (int)(mousePos.Value.Y - b.H / 2f);
            }
            else
            {
                int offset = (_canvas.Bubbles.Count % 5) * (int)(img.Width * 0.04);
                b.X = (int)(img.Width / 2f - b.W / 2f) + offset;
                b.Y = (int)(img.Height / 2f - b.H / 2f) + offset;
            }
            b.X = Math.Max(0, Math.Min(b.X, img.Width - b.W));
            b.Y = Math.Max(0, Math.Min(b.Y, img.Height - b.H));

            _canvas.AddBubble(b);
            _tabRight.SelectedTab = _tabStamp;
        }

        /// <summary>
        /// Pastes a random material from the list as currently filtered. The warning text depends
        /// on whether a tag filter is set.
        /// </summary>
        private void PasteFromTag()
        {
            if (!_canvas.HasImage) { ShowWarn("先に画像を読み込んでください"); return; }

            // タグだけで絞る。見えている（フォルダでも絞っている）中からランダムに1枚。
            var allPaths = _materialList.AllPaths;
            if (allPaths.Count == 0)
            {
                ShowWarn(string.IsNullOrEmpty(SelectedTagFilter()) ? "素材タブで絞り込むタグを選んでください" : "このタグに素材がありません");
                return;
            }
            string pick;
            lock (_seedSource)
            {
                pick = allPaths[_seedSource.Next(allPaths.Count)];
                // 連打しても、在庫があるならさっき貼ったのと同じ素材は引かない
                if (pick == _lastPastedMaterial && allPaths.Count > 1)
                    pick = allPaths[(allPaths.IndexOf(pick) + 1 + _seedSource.Next(allPaths.Count - 1)) % allPaths.Count];
            }
            PasteMaterial(pick);
        }

        /// <summary>
        /// 絞った素材リストの中から1枚選んで「選択中」にする（貼らない）。
        /// 詰め込みガチャと同じランダム選択を、素材側にも持たせたもの。
        /// </summary>
        private void GachaSelectMaterial()
        {
            // The material folder must be set and present before a pick is made.
            string root = AppSettings.MaterialFolder ?? "";
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                ShowWarn("先に素材フォルダを設定してください"); return;
            }

            List<string> pool = _materialList.AllPaths;

            if (pool.Count == 0) { ShowWarn("このカテゴリに素材がありません"); return; }

            // 直前に選んだものを引かない
            string pick;
            lock (_seedSource)
            {
                pick = pool[_seedSource.Next(pool.Count)];
                if (pick == _lastPastedMaterial && pool.Count > 1)
                    pick = pool[(pool.IndexOf(pick) + 1 + _seedSource.Next(pool.Count - 1)) % pool.Count];
            }
            // Only selects the pick. _lastPastedMaterial is set only by a real paste, so the
            // avoidance skips the last pasted material, not the last gacha pick.
            _materialList.SelectPath(pick);
            ShowStatus("ガチャ：" + Path.GetFileNameWithoutExtension(pick) + "（「＋素材」で貼れます）");
        }

        /// <summary>
        /// Pastes one material file. It reads only the pixel size, applies the panel settings,
        /// optionally randomises tilt and size, sizes from the file's height/width ratio, positions
        /// like the other elements, and records the use.
        /// </summary>
        private void PasteMaterial(string path)
        {
            if (!_canvas.HasImage) { ShowWarn("先に画像を読み込んでください"); return; }
            if (string.IsNullOrEmpty(path))
            {
                ShowWarn("素材タブで素材を選んでください"); return;
            }
            if (!File.Exists(path))
            {
                ShowError("素材が見つかりません: " + Path.GetFileName(path)); return;
            }

            Size bmpSize;
            try
            {
                // The bitmap is opened only to read its size and is released at once.
                using (var bmp = new Bitmap(path)) bmpSize = bmp.Size;
            }
            catch (Exception)
            {
                ShowError("素材を読み込めませんでした");
                return;
            }
            if (bmpSize.Width <= 0 || bmpSize.Height <= 0) return;

            // 画像キャンバスに対する比率で作る → 見開き画像にも合わせられる
            Size img = _canvas.ImageSize;

            BubbleData b = NewMaterialElement(path);
            ApplyPanelSettingsToMaterial(b);
            // ApplyPanelSettingsToMaterial runs first because it stores the slider values in
            // AppSettings, and RandomTilt and RandomSizePercent draw around those stored values.
            if (_trkMaterialTiltRandom.Value > 0)
                b.MaterialRotation = RandomTilt();

            int percent = _trkMaterialSizeRandom.Value > 0
                ? RandomSizePercent()
                : _trkMaterialSize.Value;
            MaterialSizeFor((double)bmpSize.Height / bmpSize.Width, percent, out int w, out int h);
            // A zero width means the canvas size or the aspect ratio was unusable.
            if (w <= 0) return;
            SetMaterialElementSize(b, w, h);

            var mousePos = _canvas.GetLastMouseImagePos();
            if (mousePos != null)
            {
                b.X = (int)(mousePos.Value.X - b.W / 2f);
                b.Y = (int)(mousePos.Value.Y - b.H / 2f);
            }
            else
            {
                int offset = (_canvas.Bubbles.Count % 5) * (int)(img.Width * 0.04);
                b.X = (int)(img.Width / 2f - b.W / 2f) + offset;
                b.Y = (int)(img.Height / 2f - b.H / 2f) + offset;
            }
            b.X = Math.Max(0, Math.Min(b.X, img.Width - b.W));
            b.Y = Math.Max(0, Math.Min(b.Y, img.Height - b.H));

            // The flag is raised only during AddBubble and is reset even when AddBubble throws.
            _pastingMaterial = true;
            try { _canvas.AddBubble(b); }
            finally { _pastingMaterial = false; }

            _isDirty = true;
            _lastPastedMaterial = path;

            // 貼った回数を記録（詰め込み時の「使われていないものを優先」に使う）
            _tags.MarkUsed(path);
            _tags.Save();

            ShowStatus("素材を貼りました: " + Path.GetFileNameWithoutExtension(path));
        }

        /// <summary>
        /// Clamps into the track's range, since TrackBar.Value throws outside it. The label shows
        /// the clamped value.
        /// </summary>
        private static void SetTrack(TrackBar trk, Label val, int value)
        {
            trk.Value = Math.Max(trk.Minimum, Math.Min(trk.Maximum, value));
            val.Text = trk.Value.ToString();
        }

        /// <summary>
        /// Without the bubble option this builds a plain material element. With it, the material
        /// becomes the fill of a bubble: it is cloned from the selected template so the stored
        /// template is not changed, or built from the bubble panel when no template is found. Its
        /// text and tail are then removed, and it takes the padding sliders.
        /// </summary>
        private BubbleData NewMaterialElement(string path)
        {
            if (!_chkMaterialBubble.Checked)
                return new BubbleData
                {
                    Type = "material",
                    MaterialPath = path,
                    Seed = NextSeed()
                };

            string name = SelectedMaterialBubbleTemplateName();
            BubbleTemplate tpl = name == null ? null : TemplateStore.Find(name);
            BubbleData b = tpl != null ? tpl.Values.Clone() : new BubbleData();
            if (tpl == null) ApplyPanelSettingsToBubble(b);

            b.Type = "bubble";
            b.MaterialPath = path;
            b.Text = "";
            b.Seed = NextSeed();
            b.TailTip = Point.Empty;
            b.MaterialPadX = _trkMaterialPadX.Value;
            b.MaterialPadY = _trkMaterialPadY.Value;
            return b;
        }

        /// <summary>
        /// For a bubble with a material, w and h are the visible material size, and the outer box
        /// is that size times the inset scale factors. For example, 900×600 at scale 1.2 gives
        /// 1080×720; on a 1000×1000 canvas it is shrunk by 1.08 to 1000×666. Each side is at least
        /// 8.
        /// </summary>
        private void SetMaterialElementSize(BubbleData b, int w, int h)
        {
            if (b.HasMaterial)
            {
                w = (int)Math.Round(w * ImageCanvas.MaterialScaleX(b));
                h = (int)Math.Round(h * ImageCanvas.MaterialScaleY(b));
                Size canvas = _canvas.ImageSize;
                if (canvas.Width > 0 && canvas.Height > 0)
                {
                    double over = Math.Max((double)w / canvas.Width, (double)h / canvas.Height);
                    if (over > 1) { w = (int)(w / over); h = (int)(h / over); }
                }
            }
            b.W = Math.Max(8, w);
            b.H = Math.Max(8, h);
        }

        /// <summary>
        /// 要素の中心を残したまま、選ばれているサイズに合わせる。合わせたあと
        /// はみ出していたらキャンバスの中に押し戻す。
        /// </summary>
        private void ResizeMaterialElement(BubbleData b, int percent)
        {
            // The material file's aspect ratio is preferred. The fallback divides each side by its
            // scale to recover the visible material area before taking the ratio.
            Size img = _canvas.ImageSize;
            if (img.Width <= 0 || b.W <= 0 || b.H <= 0) return;

            // 素材画像の縦横比。取れなければ要素の枠からインセットを除いた比を使う。
            double ar = ImageCanvas.MaterialAspect(b.MaterialPath);
            if (ar <= 0) ar = (b.H / ImageCanvas.MaterialScaleY(b)) / (b.W / ImageCanvas.MaterialScaleX(b));

            int cx = b.X + b.W / 2, cy = b.Y + b.H / 2;
            MaterialSizeFor(ar, percent, out int w, out int h);
            if (w <= 0) return;

            SetMaterialElementSize(b, w, h);
            b.X = Math.Max(0, Math.Min(cx - b.W / 2, img.Width - b.W));
            b.Y = Math.Max(0, Math.Min(cy - b.H / 2, img.Height - b.H));
        }

        /// <summary>
        /// 要素の中心を残したまま、縦横比をいま選んでいる吹き出しに合わせ直す。
        /// padX 等が変わると同じ縦横比でも見た目の素材面積は変わるので、出し直し
        /// ではなく変わっている軸の比で掛け直す。
        /// </summary>
        private void RescaleMaterialElement(BubbleData b, double oldSx, double oldSy)
        {
            Size img = _canvas.ImageSize;
            // A missing canvas size, an empty element or a non-positive old scale leaves the
            // element as it is.
            if (img.Width <= 0 || b.W <= 0 || b.H <= 0 || oldSx <= 0 || oldSy <= 0) return;

            double sx = ImageCanvas.MaterialScaleX(b), sy = ImageCanvas.MaterialScaleY(b);
            if (Math.Abs(sx - oldSx) < 1e-9 && Math.Abs(sy - oldSy) < 1e-9) return;

            // 見えている素材の大きさは外枠サイズ × インセットで決まる。
            // 表示領域のサイズを保つにはインセットの変化で割る。
            int cx = b.X + b.W / 2, cy = b.Y + b.H / 2;
            // Dividing by the old scale recovers the visible size, and SetMaterialElementSize
            // multiplies by the new one. For example, W = 600 at old scale 1.5 is 400 visible; at
            // a new scale of 1.2 the box becomes 480.
            SetMaterialElementSize(b, (int)Math.Round(b.W / oldSx), (int)Math.Round(b.H / oldSy));
            b.X = Math.Max(0, Math.Min(cx - b.W / 2, img.Width - b.W));
            b.Y = Math.Max(0, Math.Min(cy - b.H / 2, img.Height - b.H));
        }

        /// <summary>
        /// 素材パネルの値を、選択中の吹き出し/素材に反映する。
        /// 選択なしでも次に貼る分として残す（設定から次回分として再利用できる）。
        /// </summary>
        private void ApplyPanelSettingsToMaterial(BubbleData b)
        {
            // Also stores the values as defaults on each call, and gives the element a seed if it
            // has none.
            b.MaterialColor = _btnMaterialColor.BackColor;
            b.MaterialOutlineEnabled = _chkMaterialOutline.Checked;
            // 縁の太さは切替に依らず値を持っておく。切り替えても忘れない。
            b.MaterialOutlineColor = _btnMaterialOutlineColor.BackColor;
            b.MaterialOutlineWidth = _trkMaterialOutlineWidth.Value;

            b.MaterialRotation = _trkMaterialRotation.Value;

            b.MaterialWobble = _trkMaterialWobble.Value;

            if (b.Seed == 0) b.Seed = NextSeed();

            StoreMaterialDefaults();
        }

        /// <summary>
        /// 次の1枚に残る値を退避する。
        /// </summary>
        private void StoreMaterialDefaults()
        {
            // These values are the starting point for the next paste, and RandomTilt and
            // RandomSizePercent read their base values from here.
            AppSettings.MaterialSizePercent = _trkMaterialSize.Value;
            AppSettings.MaterialRotation = _trkMaterialRotation.Value;
            AppSettings.MaterialColor = _btnMaterialColor.BackColor;
            AppSettings.MaterialOutline = _chkMaterialOutline.Checked;
            AppSettings.MaterialOutlineColor = _btnMaterialOutlineColor.BackColor;
            AppSettings.MaterialOutlineWidth = _trkMaterialOutlineWidth.Value;
            AppSettings.MaterialWobble = _trkMaterialWobble.Value;
            AppSettings.MaterialTiltRandom = _trkMaterialTiltRandom.Value;
            AppSettings.MaterialSizeRandom = _trkMaterialSizeRandom.Value;
            AppSettings.MaterialBubbleEnabled = _chkMaterialBubble.Checked;
            // テンプレートが1つもないときは保存済みの名前を残す
            if (_cmbMaterialBubbleTemplate.Items.Count > 0)
                AppSettings.MaterialBubbleTemplate = SelectedMaterialBubbleTemplateName() ?? "";
            AppSettings.MaterialBubblePadX = _trkMaterialPadX.Value;
            AppSettings.MaterialBubblePadY = _trkMaterialPadY.Value;
        }

        /// <summary>
        /// Re-rolls only what has a spread above zero: the wobble seed, the tilt, and the size.
        /// Bubble materials resize through their inset scale, while plain materials resize from
        /// their current box.
        /// </summary>
        private void ReseedSelectedMaterial()
        {
            BubbleData b = _canvas.SelectedBubble;
            if (b == null || (!b.IsMaterial && !b.HasMaterial))
            {
                ShowWarn("素材を選択してください"); return;
            }

            var did = new List<string>();

            if (b.MaterialWobble > 0) { b.Seed = NextSeed(); did.Add("ゆらぎ"); }
            if (_trkMaterialTiltRandom.Value > 0) { b.MaterialRotation = RandomTilt(); did.Add("傾き"); }
            if (_trkMaterialSizeRandom.Value > 0)
            {
                if (b.HasMaterial) ResizeMaterialElement(b, RandomSizePercent());
                else ResizeMaterial(b, RandomSizePercent());
                did.Add("大きさ");
            }

            if (did.Count == 0)
            {
                ShowWarn("振るものがありません（ゆらぎ・ばらつきを0より大きくしてください）"); return;
            }

            _canvas.NotifyBubbleUpdated();
            _isDirty = true;
            ShowStatus(string.Join("・", did) + " を振り直しました");
        }

        /// <summary>
        /// Draws uniformly from base−m to base+m and clamps to the rotation track. For example,
        /// base 10 with m = 5 gives 5 to 15.
        /// </summary>
        private int RandomTilt()
        {
            int m = _trkMaterialTiltRandom.Value;
            int d;
            lock (_seedSource) d = _seedSource.Next(-m, m + 1);
            return Math.Max(_trkMaterialRotation.Minimum,
                            Math.Min(_trkMaterialRotation.Maximum, AppSettings.MaterialRotation + d));
        }

        /// <summary>
        /// For example, base 50 with m = 20 gives 40 to 60. The result is clamped to the size
        /// track.
        /// </summary>
        private int RandomSizePercent()
        {
            // 大きさのブレは乗算で出す。加算だと、小さい素材ほど見た目への
            // 振れ幅が大きくなる。
            int m = _trkMaterialSizeRandom.Value;
            int d;
            lock (_seedSource) d = _seedSource.Next(-m, m + 1);
            return (int)Math.Round(
                Math.Max(_trkMaterialSize.Minimum,
                         Math.Min(_trkMaterialSize.Maximum,
                                  AppSettings.MaterialSizePercent * (100 + d) / 100.0)));
        }

        /// <summary>
        /// 選択中の素材をいま選んでいる大きさに合わせる。要素の中心は動かさない。
        /// ブレを掛けて引いた場所で縦横比が崩れないよう、今の要素の縦横比から出す。
        /// </summary>
        private void ResizeMaterial(BubbleData b, int percent)
        {
            // An empty element is left as it is. The aspect ratio comes from the current box, so
            // no inset is considered; this suits plain materials only.
            if (b.W <= 0 || b.H <= 0) return;
            Size img = _canvas.ImageSize;
            int cx = b.X + b.W / 2, cy = b.Y + b.H / 2;
            MaterialSizeFor((double)b.H / b.W, percent, out int w, out int h);
            if (w <= 0) return;
            b.W = w;
            b.H = h;
            // 大きくなると端から出ることがあるので戻す
            b.X = Math.Max(0, Math.Min(cx - w / 2, img.Width - w));
            b.Y = Math.Max(0, Math.Min(cy - h / 2, img.Height - h));
        }

        /// <summary>
        /// 縦横比（高さ/幅）から、キャンバスに収まる素材の大きさを出す。
        /// percent はキャンバスに収まる最大の幅に対する百分率。
        /// </summary>
        private void MaterialSizeFor(double ar, int percent, out int w, out int h)
        {
            // The width of 100% is the largest width that fits on both axes: min(W, H/ar). For
            // example, on 1000×800 with ar = 2, that is min(1000, 400) = 400, so 50% gives
            // 200×400. Both outputs are 0 when the inputs are unusable. The height comes from the
            // width, so the minimum of 8 can bend the ratio at tiny sizes.
            w = h = 0;
            Size img = _canvas.ImageSize;
            if (img.Width <= 0 || img.Height <= 0 || ar <= 0) return;
            double len = Math.Min(img.Width, img.Height / ar);
            w = Math.Max(8, (int)(len * percent / 100.0));
            h = Math.Max(8, (int)(w * ar));
        }

        private void PanelControl_Changed(object sender, EventArgs e)
        {
            // 選択中の吹き出しに反映 + 初期値として保存
            if (_suppressPanelSync) return;
            // Settings are saved even with nothing selected, so the panel values survive as
            // defaults.
            ScheduleSettingsSave();

            BubbleData sel = _canvas.SelectedBubble;
            if (sel == null) return;

            if (sel.IsStamp)
            {
                sel.StampColor = _btnStampColor.BackColor;
                sel.StampSize = _trkStampSize.Value;
                // The stamp box is recomputed from its relative size and stays square.
                sel.W = sel.H = _canvas.RelToImagePixels(sel.StampSize);
                sel.Rotation = _trkStampRotation.Value;
            }
            else if (sel.IsMaterial)
            {
                ApplyPanelSettingsToMaterial(sel);
                // 縦横比は保ったまま大きさを合わせ直す
                ResizeMaterial(sel, _trkMaterialSize.Value);
            }
            else if (sel.HasMaterial)
            {
                // 大きさのトラックは要素のサイズを選んでいるサイズに合わせ直す。
                // それ以外の変更は、インセットの変わった比で掛け直す。
                double oldSx = ImageCanvas.MaterialScaleX(sel);
                double oldSy = ImageCanvas.MaterialScaleY(sel);
                ApplyPanelSettingsToBubble(sel);
                // 移動枠のテキストは要らない
                sel.Text = "";
                // 色・縁取りは素材側のもので、吹き出しパネル側のとは別
                ApplyPanelSettingsToMaterial(sel);
                sel.MaterialPadX = _trkMaterialPadX.Value;
                sel.MaterialPadY = _trkMaterialPadY.Value;
                // The size track sets an absolute size. Any other change rescales by the change in
                // inset, so the visible material keeps its area.
                if (sender == _trkMaterialSize) ResizeMaterialElement(sel, _trkMaterialSize.Value);
                else RescaleMaterialElement(sel, oldSx, oldSy);
            }
            else
            {
                ApplyPanelSettingsToBubble(sel);
            }
            _canvas.NotifyBubbleUpdated();
            _isDirty = true;
            UpdateFontSizeLabel();
        }
    }
}
