/*
 * A modal WinForms dialog steps through a list of material file paths one at a time, showing each
 * image and letting the user mark it for deletion or plan a new file name, which OCR can fill in.
 * Plans live only in two in-memory collections keyed case-insensitively by path, and every action
 * (arrow or page keys, Enter, Ctrl+Delete, the revert button, OCR) changes only those collections
 * and then calls RefreshView to redraw. Files are touched only in ApplyAll, after a
 * destructive-action prompt and an optional backup: deletions go to the material trash first, then
 * renames move each file and its tag entry, and the tag store is saved once. ShowNextToOwner sizes
 * and places the dialog against its owner before showing it, and the PendingChanged and
 * CurrentChanged events let outside code follow the plans and the current row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RallaDor
{
    /// <summary>素材フォルダを順に見ながら、削除やリネームの予定をまとめて入力するダイアログ。
    /// 確定して「まとめて適用」を押すまでは何もディスクに触れない（閉じれば全部捨てる）。</summary>
    public class MaterialBatchCurationForm : Form
    {
        /// <summary>削除予定・リネーム予定が変わったときに通知する。</summary>
        public event EventHandler PendingChanged;

        /// <summary>表示している素材が別の行へ移ったときに通知する。</summary>
        public event EventHandler CurrentChanged;

        /// <summary>いま表示している素材のパス。表示する素材がなければ null。</summary>
        public string CurrentPath
        {
            // With an empty list and _index at 0, this returns null, and every action checks for
            // that null first, so an empty dialog does nothing.
            get { return (_index >= 0 && _index < _paths.Count) ? _paths[_index] : null; }
        }

        /// <summary>
        /// The caller's list object is held as is (a null argument becomes an empty list), and its
        /// order is the browsing order.
        /// </summary>
        private readonly List<string> _paths;
        /// <summary>
        /// ApplyAll calls Move on this store for each renamed file, then Prune and Save, and passes
        /// it on to the sequence cleanup.
        /// </summary>
        private readonly MaterialTagStore _tags;
        /// <summary>適用時にバックアップを取った場合の保存先フォルダ（結果の表示に使う）。</summary>
        private string _backupFolder;
        /// <summary>
        /// Position in _paths. It starts at 0, and MovePrev and MoveNext only change it while it
        /// stays within 0..Count-1.
        /// </summary>
        private int _index;

        private readonly PictureBox _pic;
        private readonly Label _lblSummary;
        private readonly Label _lblIndex;
        private readonly Label _lblHint;
        /// <summary>現在の名前を表示する読み取り専用のテキストボックス。</summary>
        private readonly TextBox _txtName;
        private readonly TextBox _txtRename;
        private readonly Button _btnApply;
        private readonly Button _btnClose;

        /// <summary>パス → 新しいファイル名（拡張子なし）。大文字小文字を区別しない。</summary>
        private readonly Dictionary<string, string> _pendingRename = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>削除予定のパス。大文字小文字を区別しない。</summary>
        private readonly HashSet<string> _pendingDelete = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>行を表示した時点での名前入力欄の値。テキストボックスの現在値と比べて、
        /// Enter を押し忘れたまま別の行へ移ろうとしたときに気づくのに使う
        /// （前後の空白を除き、大文字小文字を区別して比較する）。</summary>
        private string _renameBaseline = "";

        /// <summary>
        /// The constructor only builds the controls and wires the events. The first row is drawn by
        /// RefreshView from the Load handler, so the text boxes and picture are filled once the
        /// form loads.
        /// </summary>
        public MaterialBatchCurationForm(List<string> paths, MaterialTagStore tags)
        {
            _paths = paths ?? new List<string>();
            _tags = tags;

            Text = "素材の一括整理";
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            // Manual placement lets the Location set in ShowNextToOwner take effect instead of
            // being overridden by a default position.
            StartPosition = FormStartPosition.Manual;  // 親フォームの実寸を見て決めた位置へ置く

            BackColor = BackDark;
            ForeColor = Fore;
            Font = new Font("Meiryo UI", 9f);
            // KeyPreview lets Form_KeyDown see the navigation, delete and OCR keys even while the
            // rename box has focus.
            KeyPreview = true;
            ClientSize = new Size(720, 640);

            // ---- 1行目: 予定件数 ----
            _lblSummary = new Label
            {
                Dock = DockStyle.Top,
                Height = 28,
                ForeColor = Accent,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0)
            };

            // ---- 2行目: 現在の位置・フォルダ名（絶対パスは出さない） ----
            _lblIndex = new Label
            {
                Dock = DockStyle.Top,
                Height = 26,
                ForeColor = Fore,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0)
            };

            // ---- 画像（余っている場所を広げて表示する） ----
            _pic = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            // Wrapping the picture box in a padded panel keeps an 8-pixel dark border around the
            // white image area.
            Panel picArea = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(8),
                BackColor = BackDark
            };
            picArea.Controls.Add(_pic);

            // 名前の表示欄・入力欄とボタン。左の列はラベルの幅、中央の列はボタンの幅にそろえる。
            // 2つのテキストボックスは EM_SETMARGINS で左に同じ余白を取る。
            Label lblName = new Label { Dock = DockStyle.Fill, ForeColor = Accent, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0), Text = "現在の名前" };
            _txtName = new TextBox
            {
                Dock = DockStyle.Fill,
                BackColor = BackDark,
                ForeColor = Fore,
                BorderStyle = BorderStyle.FixedSingle,
                ReadOnly = true,
                TabStop = false,
            };
            // EM_SETMARGINS needs a window handle, so the margin is set when the handle is
            // created, and set again if the handle is ever recreated.
            _txtName.HandleCreated += (s, e) => SetLeftTextMargin(_txtName, 6);
            Label lblRename = new Label { Dock = DockStyle.Fill, ForeColor = Accent, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0), Text = "新しい名前" };
            _txtRename = new TextBox
            {
                Dock = DockStyle.Fill,
                BackColor = BackInput,
                ForeColor = Fore,
                BorderStyle = BorderStyle.FixedSingle,
                // 日本語入力（IME オン）で始める。
                ImeMode = ImeMode.Hiragana,
            };
            _txtRename.HandleCreated += (s, e) => SetLeftTextMargin(_txtRename, 6);
            _btnOcr = MakeButton("OCR", false);
            _btnOcr.Dock = DockStyle.Fill;
            // OCR is enabled only when OcrHelper reports it available. RunOcrAsync restores this
            // same check when it finishes.
            _btnOcr.Enabled = OcrHelper.IsAvailable;
            _btnOcr.TabStop = false;
            _tipOcr.SetToolTip(_btnOcr, "Ctrl+O");
            if (!_btnOcr.Enabled) _tipOcr.SetToolTip(_btnOcr, "このPCではOCRが使えません（言語パック未導入など）");
            // この素材のリネーム予定を解除する（ディスクには触れない）。
            _btnRevert = MakeButton("元に戻す", false);
            _btnRevert.Dock = DockStyle.Fill;
            _btnRevert.Click += (s, e) => RevertRenameToCurrentName();
            // Label column width is the wider of the two label texts in the form font, plus 16
            // pixels that cover the label's 8-pixel left padding with room to spare.
            int labelColumnWidth = Math.Max(TextRenderer.MeasureText("現在の名前", Font).Width, TextRenderer.MeasureText("新しい名前", Font).Width) + 16;
            // The button column matches the wider button. MakeButton's 120-pixel minimum width
            // makes it at least that wide.
            int buttonColumnWidth = Math.Max(_btnRevert.GetPreferredSize(Size.Empty).Width, _btnOcr.GetPreferredSize(Size.Empty).Width);
            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3,
                RowCount = 2,
                BackColor = BackDark
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, labelColumnWidth));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, buttonColumnWidth));
            // The text boxes take whatever width the two fixed columns leave.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // 1行目: ラベル / 元に戻すボタン / 現在の名前
            grid.Controls.Add(lblName, 0, 0);
            grid.Controls.Add(_btnRevert, 1, 0);
            grid.Controls.Add(_txtName, 2, 0);
            // 2行目: 新しい名前 / OCRボタン / 入力欄
            grid.Controls.Add(lblRename, 0, 1);
            grid.Controls.Add(_btnOcr, 1, 1);
            grid.Controls.Add(_txtRename, 2, 1);

            // ---- 下部1行目: ボタン類 ----
            _btnApply = MakeButton("まとめて適用", true);
            _btnApply.BackColor = Color.FromArgb(30, 100, 50);
            _btnApply.TabStop = false;
            _btnClose = MakeButton("閉じる（適用せず）", false);
            // Together with CancelButton, this makes both Esc and the close button end the modal
            // loop with Cancel, discarding every plan.
            _btnClose.DialogResult = DialogResult.Cancel;
            _btnClose.TabStop = false;
            FlowLayoutPanel bottom = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 46,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                BackColor = BackDark,
                Padding = new Padding(0, 8, 8, 8)
            };
            bottom.Controls.Add(_btnClose);
            bottom.Controls.Add(_btnApply);
            // 下部2行目: 操作ヒント
            _lblHint = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 26,
                ForeColor = Color.FromArgb(150, 130, 90),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
                Text = HintText
            };

            // クライアント領域に残った余白ができない順（Dock.Top→Bottom→Fill）で積む。
            Controls.Add(picArea);        // 残りスペースをすべて使う
            Controls.Add(_lblHint);       // 下部2行目
            Controls.Add(bottom);         // 下部1行目
            Controls.Add(grid);           // 入力行
            Controls.Add(_lblIndex);      // 進行
            // The last control added is docked first, so the summary sits at the very top and the
            // picture panel, added first, fills what remains.
            Controls.Add(_lblSummary);    // 要約

            CancelButton = _btnClose;

            _txtRename.KeyDown += TxtRename_KeyDown;
            KeyDown += Form_KeyDown;
            // The dialog closes with OK only when ApplyAll reports that it ran. If nothing was
            // pending, the user cancelled, or the backup failed, the dialog stays open with its
            // plans intact.
            _btnApply.Click += (s, e) =>
            {
                if (ApplyAll())
                {
                    DialogResult = DialogResult.OK;
                }
            };
            _btnOcr.Click += async (s, e) => await RunOcrAsync();

            Load += (s, e) => RefreshView();
            // The bitmap in the picture box belongs to this form, because LoadImageCopy creates
            // it, so it is disposed along with the form.
            Disposed += (s, e) => _pic.Image?.Dispose();
        }

        /// <summary>開いたときに名前入力欄へフォーカスを置く。</summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_txtRename == null) return;  // 念のため（通常はコンストラクタで必ず作られる）
            _txtRename.Focus();
            _txtRename.SelectAll();
        }

        // ================= 行のめくり =================

        private void RefreshView()
        {
            string p = CurrentPath;
            // The position is shown 1-based. For example, _index 2 in a list of 5 shows "3 / 5".
            _lblIndex.Text = _paths.Count == 0
                ? "0 / 0"
                : string.Format("{0} / {1}　　フォルダ: {2}", _index + 1, _paths.Count, FolderLabelOf(p));

            // The old image is detached from the picture box before it is disposed, so the box
            // never paints a disposed bitmap.
            Image old = _pic.Image;
            _pic.Image = null;
            if (old != null) old.Dispose();
            if (p != null)
            {
                try
                {
                    // If the file is unreadable or not an image, the picture stays blank, but the
                    // row can still be renamed or marked.
                    _pic.Image = LoadImageCopy(p);
                }
                catch (Exception)
                {
                    _pic.Image = null;
                }
            }

            string stem = p == null ? "" : Path.GetFileNameWithoutExtension(p);
            string planned = null;
            // A planned name takes precedence in the input box. Otherwise the box shows the file's
            // current name without its extension.
            bool hasPlan = p != null && _pendingRename.TryGetValue(p, out planned);
            bool delPending = p != null && _pendingDelete.Contains(p);

            _txtRename.Text = hasPlan ? planned : stem;
            _renameBaseline = _txtRename.Text;  // 行を切り替えた直後＝その行の保存済みの値として扱う（Enter 未押下の誤検知を防ぐ）

            _txtName.Text = p == null ? "(素材がありません)" : stem;
            // Delete colour wins over rename colour. ConfirmRename and ToggleDeletePending keep a
            // path out of both collections at once anyway.
            _txtName.ForeColor = delPending ? DeleteFore : (hasPlan ? RenameFore : Fore);

            UpdateSummary();

            // 送った直後も入力欄を編集できる状態に保つ
            _txtRename.Focus();
            _txtRename.SelectAll();
        }

        private void UpdateSummary()
        {
            _lblSummary.Text = string.Format("削除予定 {0}件　・　リネーム予定 {1}件", _pendingDelete.Count, _pendingRename.Count);
        }

        // ================= 入力 =================

        private async void Form_KeyDown(object sender, KeyEventArgs e)
        {
            // Down and PageDown move forward, and Up and PageUp move back. Marking the key handled
            // keeps the rename box from also acting on it.
            if (e.KeyCode == Keys.Next || e.KeyCode == Keys.Down)
            {
                MoveNext();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Prior || e.KeyCode == Keys.Up)
            {
                MovePrev();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Delete && e.Control)
            {
                ToggleDeletePending();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.O && e.Control && _btnOcr.Enabled)
            {
                // Handled is set before the await, because once the handler yields the key event
                // has already returned to its caller.
                e.Handled = true;
                await RunOcrAsync();
            }
        }

        private void TxtRename_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter is intercepted, and every other key edits the text normally.
            if (e.KeyCode != Keys.Return) return;
            e.Handled = true;
            e.SuppressKeyPress = true;  // Enterの「ピコ」を出さない
            // The result is ignored here. A rejected name has already shown its own warning and
            // stays in the box.
            ConfirmRename();
        }

        /// <summary>OCRで読み取った文字から、ファイル名に使えない文字を取り除いて名前入力欄に入れる
        /// （確定は Enter で行う）。認識できなかったときや使える文字が残らなかったときは知らせるだけで
        /// 入力欄は変えない。</summary>
        private async Task RunOcrAsync()
        {
            string p = CurrentPath;
            if (p == null) return;
            // Disabling the button for the duration prevents overlapping recognitions, and the
            // finally block re-enables it even when recognition throws.
            _btnOcr.Enabled = false;
            _lblHint.Text = "OCRで読み取り中...";
            try
            {
                string text = await OcrHelper.RecognizeAsync(p);
                // 読み取り中に別の行へ移ったときは、前の画像の結果を今の行へ入れない
                if (!string.Equals(p, CurrentPath, StringComparison.Ordinal)) return;
                if (string.IsNullOrEmpty(text))
                {
                    MessageBox.Show(this, "文字を認識できませんでした。", "OCR", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                char[] invalid = Path.GetInvalidFileNameChars();
                // Each character found in the platform's invalid file-name set is dropped. For
                // example, "A/B:C" becomes "ABC".
                string cleaned = new string(text.Where(c => Array.IndexOf(invalid, c) < 0).ToArray());
                if (cleaned.Length == 0)
                {
                    MessageBox.Show(this, string.Format("認識結果「{0}」はファイル名に使えない文字だけでした。", text), "OCR", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The text is only placed in the box and the baseline is left unchanged, so
                // leaving the row without pressing Enter triggers the unconfirmed-name prompt.
                _txtRename.Text = cleaned;
                _txtRename.Focus();
                _txtRename.SelectAll();
            }
            finally
            {
                _btnOcr.Enabled = OcrHelper.IsAvailable;
                _lblHint.Text = HintText;
            }
        }

        private void MovePrev()
        {
            // At the first row this does nothing and skips the prompt.
            if (_index <= 0) return;
            if (!ConfirmLeavingEditedName()) return;
            _index--;
            RefreshView();
            // CurrentChanged fires only after the index has actually moved and the view has been
            // redrawn.
            CurrentChanged?.Invoke(this, EventArgs.Empty);
        }

        private void MoveNext()
        {
            if (_index >= _paths.Count - 1) return;  // 最後の行で先へ送ろうとしたときは何もしない
            if (!ConfirmLeavingEditedName()) return;  // 未確定の入力を残して送らない
            _index++;
            RefreshView();
            CurrentChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>いま表示している行の名前入力欄が、Enter で確定されないまま変わっていないか
        /// （＝入力したのに見落として別の行へ移ろうとしているか）。</summary>
        private bool IsRenameUncommitted()
        {
            if (CurrentPath == null) return false;  // 見せる行がない＝確定する対象もない
            // Both sides are trimmed and compared ordinally. A baseline of "cat" with the text
            // "cat " counts as committed, while "Cat" counts as an edit.
            return !string.Equals((_txtRename.Text ?? "").Trim(), (_renameBaseline ?? "").Trim(), StringComparison.Ordinal);
        }

        /// <summary>Enter で確定されていないまま別の行へ送られそうなとき、入力を捨てて送って
        /// よいか、ここで確定してから送るか、戻って入力を続けるかを尋ねる。
        /// はい＝いま入力している名前を先に確定してから送る / いいえ＝入力を捨てて送る /
        /// キャンセル＝送らずに戻る。</summary>
        private bool ConfirmLeavingEditedName()
        {
            // When the input is unchanged, navigation proceeds without a dialog.
            if (!IsRenameUncommitted()) return true;
            DialogResult r = MessageBox.Show(
                this,
                string.Format(
                    "「{0}」はEnterで確定されていません。\nこのまま送ると、入力した名前は失われます。\n\n" +
                    "　［はい］　　　　確定してから送る\n" +
                    "　［いいえ］　　　入力を捨てて送る\n" +
                    "　［キャンセル］　送らずに入力を続ける",
                    (_txtRename.Text ?? "").Trim()),
                "確定されていません",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button1);
            if (r == DialogResult.Cancel)
            {
                _txtRename.Focus();  // 入力を続けられるように入力欄へ戻す
                return false;
            }
            if (r == DialogResult.No)
            {
                return true;  // 捨てて進む
            }
            return ConfirmRename();  // はい＝確定できなかったら（重複の警告で止めた等）進まない
        }

        private void ToggleDeletePending()
        {
            string p = CurrentPath;
            if (p == null) return;
            // If Remove succeeds, the path was already marked and the toggle just clears it.
            // Otherwise it is marked and its rename plan is dropped.
            if (!_pendingDelete.Remove(p))
            {
                _pendingDelete.Add(p);
                // 削除予定にした行はリネーム予定を捨てる
                _pendingRename.Remove(p);
            }
            // RefreshView resets the input box to the stem or plan, so any uncommitted text is
            // replaced without a prompt.
            RefreshView();
            PendingChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>リネーム予定を1行ぶん確定する。空欄やファイル名に使えない文字のときは止める。
        /// 保存先に同名がある、または他の予定と重なるときは、連番を付けてよいか尋ねる。
        /// 元と同じ名前にしたときは予定を解除する。</summary>
        private bool ConfirmRename()
        {
            string p = CurrentPath;
            if (p == null) return true;
            // The name is trimmed, so leading and trailing spaces never reach a plan, and a blank
            // entry is rejected.
            string stem = (_txtRename.Text ?? "").Trim();
            if (stem.Length == 0)
            {
                MessageBox.Show(this, "新しい名前を入力してください。", "名前の変更", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (stem.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                MessageBox.Show(this, "ファイル名に使えない文字が含まれています。", "名前の変更", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            string dir = Path.GetDirectoryName(p);
            string ext = Path.GetExtension(p);
            string currentStem = Path.GetFileNameWithoutExtension(p);
            // The check is ordinal, so a change of case only, such as "cat" to "Cat", is kept as a
            // rename. NameCollides then skips the file-exists test because the target equals the
            // file's own path, ignoring case.
            if (string.Equals(stem, currentStem, StringComparison.Ordinal))
            {
                _pendingRename.Remove(p);
                RefreshView();
                PendingChanged?.Invoke(this, EventArgs.Empty);
                return true;
            }
            string chosen = stem;
            if (NameCollides(dir, stem, ext, p))
            {
                if (MessageBox.Show(this,
                        string.Format("「{0}{1}」は既にあるか、他のリネーム予定と重複します。\n連番を付けて続けますか？", stem, ext),
                        "名前の変更",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button1) != DialogResult.Yes)
                {
                    return false;
                }
                // Declining the numbered name returns false, which also stops a pending navigation
                // in ConfirmLeavingEditedName.
                chosen = UniqueStem(dir, stem, ext, p);
            }
            // The indexer replaces any earlier plan for this path.
            _pendingRename[p] = chosen;
            // Marking a rename clears any delete mark, keeping each path in at most one
            // collection.
            _pendingDelete.Remove(p);  // リネーム予定にした行は削除予定から外す
            RefreshView();
            PendingChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>この素材のリネーム予定を解除し、入力欄を現在の名前に戻す（ディスクには触れない）。</summary>
        private void RevertRenameToCurrentName()
        {
            string p = CurrentPath;
            if (p == null) return;
            _pendingRename.Remove(p);
            RefreshView();
            PendingChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Lookup uses the set's comparer, so a path differing only in case still matches.
        /// </summary>
        public bool IsPendingDelete(string path)
        {
            return path != null && _pendingDelete.Contains(path);
        }

        /// <summary>この素材のリネーム予定の名前（拡張子なし）。予定がなければ null。</summary>
        public string PendingRenameNameOf(string path)
        {
            string nm;
            if (path == null || !_pendingRename.TryGetValue(path, out nm))
            {
                return null;
            }
            return nm;
        }

        // ================= 適用 =================

        /// <summary>この名前にすると、保存先の既存ファイル（削除予定のものを除く）か、
        /// 同じフォルダの他のリネーム予定と重なるか。</summary>
        private bool NameCollides(string dir, string stem, string ext, string excludePath)
        {
            // The path's own file never counts as a collision. A file already marked for deletion
            // doesn't count either, because ApplyAll deletes before it renames.
            string target = Path.Combine(dir, stem + ext);
            if (!string.Equals(target, excludePath, StringComparison.OrdinalIgnoreCase)
                && File.Exists(target) && !_pendingDelete.Contains(target))
            {
                return true;
            }
            // Only plans in the same folder are compared, by name and ignoring case. Extensions
            // are not compared, so planning "x" for both a.png and b.jpg counts as a collision.
            foreach (KeyValuePair<string, string> kv in _pendingRename)
            {
                if (string.Equals(kv.Key, excludePath, StringComparison.OrdinalIgnoreCase)) continue;   // 自分
                if (!string.Equals(Path.GetDirectoryName(kv.Key), dir, StringComparison.OrdinalIgnoreCase)) continue;  // 別のフォルダ
                if (string.Equals(kv.Value, stem, StringComparison.OrdinalIgnoreCase)) return true;       // 他所が既にこの名前を使う予定
            }
            return false;
        }

        /// <summary>stem に連番を付けて空いている名前を返す（stem_2, stem_3, ...）。</summary>
        private string UniqueStem(string dir, string stem, string ext, string excludePath)
        {
            // Numbering starts at 2 and tries up to stem_999. For example, for "cat" with cat.png
            // and cat_2.png already present, the result is "cat_3".
            for (int i = 2; i < 1000; i++)
            {
                string candidate = stem + "_" + i;
                if (!NameCollides(dir, candidate, ext, excludePath)) return candidate;
            }
            // If every number is taken, the first six hex digits of a new GUID are appended
            // instead.
            return stem + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        private bool ApplyAll()
        {
            // The counts are taken before any prompt, for use in the confirmation message.
            int delCount = _pendingDelete.Count;
            int renCount = _pendingRename.Count;
            if (delCount == 0 && renCount == 0)
            {
                MessageBox.Show(this, "適用する削除予定・リネーム予定がありません。", "一括適用", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            string msg = string.Format("削除予定 {0}件・リネーム予定 {1}件を適用します。\nこの操作は取り消せません。", delCount, renCount);
            DestructiveChoice choice = DestructiveConfirmDialog.Ask(this, "一括適用", msg);
            // Cancelling here leaves both collections untouched, so the user can keep editing.
            if (choice == DestructiveChoice.Cancel) return false;
            if (choice == DestructiveChoice.BackupAndRun)
            {
                string backupFolder;
                string error;
                // If the backup fails, the method stops before any file is moved.
                if (!DataBackup.Run(out backupFolder, out error))
                {
                    MessageBox.Show(this,
                        "バックアップできませんでした。処理を中止します。\n\n" + error,
                        "バックアップ",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return false;
                }
                // The backup location is remembered only so the result message can show it.
                _backupFolder = backupFolder;
            }

            // 表示中の画像を解放してからファイルを動かす
            Image old = _pic.Image;
            // The displayed bitmap is a copy, but it is released before the files are moved
            // anyway.
            _pic.Image = null;
            if (old != null) old.Dispose();

            // 削除（素材のごみ箱へ移す）を先に済ませる。
            int delOk = 0;
            int delFail = 0;
            int renOk = 0;
            int renFail = 0;
            // The material root is passed to MaterialTrash.Move, and a null setting becomes an
            // empty string.
            string materialRoot = AppSettings.MaterialFolder ?? "";
            // Each collection is copied with ToList before iterating. Deletes run first, which
            // frees names that NameCollides already treated as available.
            foreach (string p in _pendingDelete.ToList())
            {
                try
                {
                    MaterialTrash.Move(materialRoot, p);
                    delOk++;
                }
                catch (Exception)
                {
                    // A failed deletion is only counted, and the remaining deletions and renames
                    // still run.
                    delFail++;  // 読み取り専用ファイルなど。他は止めない
                }
            }
            // リネーム。行き先に既にファイルがあれば失敗として数え、上書きはしない。
            foreach (KeyValuePair<string, string> kv in _pendingRename.ToList())
            {
                string src = kv.Key;
                // A source that no longer exists is skipped and counted as neither a success nor a
                // failure.
                if (!File.Exists(src)) continue;
                string dst = Path.Combine(Path.GetDirectoryName(src), kv.Value + Path.GetExtension(src));
                // For a change of case only, dst exists because it is the same file, but it equals
                // src ignoring case, so the move goes ahead.
                if (File.Exists(dst) && !string.Equals(src, dst, StringComparison.OrdinalIgnoreCase))
                {
                    renFail++;
                    continue;
                }
                try
                {
                    File.Move(src, dst);
                    // The tag entry moves only after File.Move has succeeded.
                    _tags.Move(src, dst);
                    renOk++;
                }
                catch (Exception)
                {
                    renFail++;
                }
            }
            _tags.Prune();
            // Tags are saved once, after all deletions and renames.
            _tags.Save();

            string text = string.Format("削除 {0}件", delOk);
            if (delFail > 0) text += string.Format("（失敗{0}）", delFail);
            text += string.Format("・リネーム {0}件", renOk);
            if (renFail > 0) text += string.Format("（失敗{0}）", renFail);
            if (_backupFolder != null) text += "\n\nバックアップ: " + _backupFolder;
            MessageBox.Show(this, text, "一括適用", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // The cleanup receives every original path that had a plan, plus each rename
            // destination, which is built the same way as dst above. The collections are not
            // cleared afterwards.
            MaterialTrash.OfferSequenceCleanup(this,
                _pendingDelete.Concat(_pendingRename.Keys).ToList(),
                _tags,
                _pendingRename.Select(kv => Path.Combine(Path.GetDirectoryName(kv.Key), kv.Value + Path.GetExtension(kv.Key))).ToList());
            return true;
        }

        // ================= 補助 =================

        /// <summary>いま見ている素材の親フォルダの名前だけを出す（絶対パスは出さない）。
        /// 素材フォルダ直下は「(基準)」と出す。</summary>
        private static string FolderLabelOf(string path)
        {
            if (path == null) return "";
            string dir = Path.GetDirectoryName(path) ?? "";
            // Trailing separators are trimmed, so a root setting that ends in a separator compares
            // equal to the same folder without one.
            string materialRoot = (AppSettings.MaterialFolder ?? "").TrimEnd(Path.DirectorySeparatorChar);
            if (materialRoot.Length > 0 && string.Equals(dir.TrimEnd(Path.DirectorySeparatorChar), materialRoot, StringComparison.OrdinalIgnoreCase))
            {
                return "(基準)";
            }
            if (materialRoot.Length > 0 && dir.StartsWith(materialRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                // For example, with the root C:\Mat and the file C:\Mat\a\b\x.png, this returns
                // "a\b".
                return dir.Substring(materialRoot.Length + 1);  // 素材フォルダからの相対表示
            }
            // A folder outside the material root is shown as its full path.
            return dir;
        }

        /// <summary>Image.FromFile はファイルを掴んだままにするので、コピーを返して掴まない。</summary>
        private static Image LoadImageCopy(string path)
        {
            // Constructing a Bitmap from a path keeps the file open. Copying it and disposing the
            // temporary releases the file, so ApplyAll can move it.
            using (Bitmap tmp = new Bitmap(path))
            {
                return new Bitmap(tmp);
            }
        }

        private static Button MakeButton(string text, bool bold)
        {
            // The 120×34 minimum keeps the buttons a uniform size, and the button column width is
            // derived from that.
            Button b = new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(120, 34),
                Margin = new Padding(4, 0, 4, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = BtnFace,
                ForeColor = Fore,
                Font = new Font("Meiryo UI", 9f, bold ? FontStyle.Bold : FontStyle.Regular)
            };
            b.FlatAppearance.BorderColor = BtnBorder;
            return b;
        }

        private const string HintText = "↑/↓ / PageUp / PageDown 送る　　Ctrl+Delete 削除予定（もう一度で解除）　　Ctrl+O OCR　　Enter 確定　　Esc 閉じる（適用せず）";

        private const int EM_SETMARGINS = 0x00D3;
        private const int EC_LEFTMARGIN = 0x0001;
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>テキストボックスの左の内側余白をピクセルで設定する。</summary>
        private static void SetLeftTextMargin(TextBox tb, int px)
        {
            // wParam selects only the left margin, and lParam's low word carries the width in
            // pixels.
            SendMessage(tb.Handle, EM_SETMARGINS, (IntPtr)EC_LEFTMARGIN, (IntPtr)px);
        }

        /// <summary>親フォームの大きさに合わせてダイアログの位置と大きさを決め、モーダルで開く。
        /// 幅は親の右側に一覧ぶんの幅を残し、高さは親の 85% 程度にして縦方向の中央に置く。</summary>
        public static void ShowNextToOwner(MaterialBatchCurationForm dlg, Form owner)
        {
            // Scaling is applied first, so the dialog's fonts and CurrentScale are current before
            // the sizes are computed.
            UiScaler.ApplyCurrent(dlg);
            Rectangle ownerBounds = owner.Bounds;
            // The reserved width grows with the scale and is never below 200 pixels.
            int logicalPanelW = Math.Max(200, (int)(240f * UiScaler.CurrentScale));  // 右側に残す幅（表示倍率に合わせる）
            int w = Math.Max(480, ownerBounds.Width - logicalPanelW);   // 親フォームの横幅から残す幅を引いた残りを使う
            w = Math.Min(w, ownerBounds.Width - 20);
            // For example, an owner of 1600×1000 at (100,50) with scale 1.0 reserves 240. The
            // width is max(480,1360)=1360, capped at 1580. The height is max(420,850)=850, capped
            // at 980. The dialog is placed at (120,125).
            int h = Math.Max(420, (int)(ownerBounds.Height * 0.85));
            h = Math.Min(h, ownerBounds.Height - 20);
            dlg.Size = new Size(w, h);
            dlg.Location = new Point(ownerBounds.Left + 20, ownerBounds.Top + Math.Max(0, (ownerBounds.Height - h) / 2));
            // This call blocks until the dialog closes, so a caller can read the plans or
            // DialogResult afterwards.
            dlg.ShowDialog(owner);
        }

        /// <summary>ダイアログの配色。</summary>
        private static readonly Color BackDark = Color.FromArgb(42, 30, 0);
        private static readonly Color BackInput = Color.FromArgb(26, 18, 0);
        private static readonly Color Fore = Color.FromArgb(255, 248, 224);
        private static readonly Color Accent = Color.FromArgb(200, 168, 74);
        private static readonly Color BtnFace = Color.FromArgb(58, 44, 0);
        private static readonly Color BtnBorder = Color.FromArgb(90, 68, 0);
        /// <summary>削除予定になっている素材の表示色</summary>
        private static readonly Color DeleteFore = Color.FromArgb(255, 140, 130);
        /// <summary>リネーム予定になっている素材の表示色</summary>
        private static readonly Color RenameFore = Color.FromArgb(150, 220, 150);
        /// <summary>
        /// The OCR button is created and wired in the constructor, and RunOcrAsync toggles it
        /// around each recognition.
        /// </summary>
        private readonly Button _btnOcr;
        /// <summary>リネーム予定をこの場で解除するボタン。</summary>
        private readonly Button _btnRevert;
        /// <summary>
        /// The tooltip shows the Ctrl+O shortcut, or an unavailability notice when OCR is disabled.
        /// </summary>
        private readonly ToolTip _tipOcr = new ToolTip();
    }
}
