/*
 * Lets the user set a material root folder, pick or create a destination subfolder under it, list
 * page image files and import the selected pages as PNGs, either whole or as regions returned by a
 * crop dialog. The root, subfolder and last source folder are kept in AppSettings and saved as
 * soon as they change, so the form reopens with the same choices. A history store loaded for the
 * current root records each imported page under a hash from ImportHistoryStore.ComputeHash, and
 * the page list shows each file as read with its time or unread. Name clashes are settled by
 * asking the user, and an apply-to-all answer is reused for the rest of one import run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RallaDor
{
    /// <summary>
    /// 素材の取り込み。素材フォルダ（基準）を決め、取り込み先のサブフォルダを選び、
    /// ページ画像をそのまま、または切り出して PNG で保存する。開いたページは台帳に残す。
    /// </summary>
    public class MaterialImportForm : Form
    {
        /// <summary>
        /// Shared palette used by every control this form builds.
        /// </summary>
        static readonly Color BackDark = Color.FromArgb(42, 30, 0);
        static readonly Color BackInput = Color.FromArgb(26, 18, 0);
        static readonly Color Fore = Color.FromArgb(255, 248, 224);
        static readonly Color Accent = Color.FromArgb(200, 168, 74);
        static readonly Color BtnBorder = Color.FromArgb(120, 96, 40);

        readonly TextBox _txtRoot;
        readonly ComboBox _cmbDest;
        readonly ListBox _lstPages;
        readonly Label _lblInfo;
        /// <summary>
        /// Starts from an empty root so the field is never null, and the constructor's ReloadRoot
        /// replaces it with the store for the real root.
        /// </summary>
        ImportHistoryStore _history = ImportHistoryStore.Load("");
        /// <summary>
        /// Remembered apply-to-all answer for clashes, reset to null at the start of each
        /// ImportPages and set by SavePng, and while it has a value later clashes skip the dialog.
        /// </summary>
        OverwriteChoice? _clashForAll;

        public MaterialImportForm(MainForm owner)
        {
            Text = "素材の取り込み";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(620, 420);
            MinimumSize = new Size(480, 320);
            BackColor = BackDark;
            ForeColor = Fore;
            Font = new Font("Meiryo UI", 9);
            Padding = new Padding(12, 12, 12, 0);

            _txtRoot = new TextBox { ReadOnly = true, Dock = DockStyle.Fill, BackColor = BackInput, ForeColor = Fore, BorderStyle = BorderStyle.FixedSingle };
            var btnRoot = MakeButton("参照...");
            btnRoot.Click += delegate { ChooseRoot(); };
            _cmbDest = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = BackInput, ForeColor = Fore };
            // Saves the chosen subfolder at once, so ReloadRoot can reselect it next time, and
            // this also runs when ReloadFolders sets SelectedIndex.
            _cmbDest.SelectedIndexChanged += delegate
            {
                if (_cmbDest.SelectedItem is MaterialFolderItem it) { AppSettings.MaterialSubFolder = it.Relative; AppSettings.Save(); }
            };
            var btnNewFolder = MakeButton("新しいフォルダ...");
            btnNewFolder.Click += delegate { CreateFolder(); };

            var rows = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3, BackColor = BackDark };
            rows.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            rows.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            rows.Controls.Add(MakeLabel("素材フォルダ:"), 0, 0);
            rows.Controls.Add(_txtRoot, 1, 0);
            rows.Controls.Add(btnRoot, 2, 0);
            rows.Controls.Add(MakeLabel("取り込み先:"), 0, 1);
            rows.Controls.Add(_cmbDest, 1, 1);
            rows.Controls.Add(btnNewFolder, 2, 1);

            _lstPages = new ListBox { Dock = DockStyle.Fill, SelectionMode = SelectionMode.MultiExtended, BackColor = BackInput, ForeColor = Fore, BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false };
            _lblInfo = new Label { Dock = DockStyle.Top, Height = 28, ForeColor = Accent, TextAlign = ContentAlignment.MiddleLeft, Text = "ページ（「既読」は前に開いたことのあるページ）" };

            var btnAdd = MakeButton("ページを開く...");
            btnAdd.Click += delegate { AddPages(); };
            var btnWhole = MakeButton("そのまま取り込む");
            btnWhole.Click += delegate { ImportPages(SelectedPages(), false); };
            var btnCut = MakeButton("切り出して取り込む...");
            btnCut.Click += delegate { ImportPages(SelectedPages(), true); };
            var btnClose = MakeButton("閉じる");
            // Together with CancelButton below, clicking this button or pressing Esc closes the
            // form with Cancel.
            btnClose.DialogResult = DialogResult.Cancel;
            // Right-to-left flow puts the first-added button at the right edge, so the row reads
            // Add, Whole, Cut, Close from left to right.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = BackDark, Padding = new Padding(0, 8, 0, 8) };
            buttons.Controls.Add(btnClose);
            buttons.Controls.Add(btnCut);
            buttons.Controls.Add(btnWhole);
            buttons.Controls.Add(btnAdd);

            // The Fill list is added first so it is docked last and takes the space left after the
            // bottom buttons, the top rows and the info label.
            Controls.Add(_lstPages);
            Controls.Add(_lblInfo);
            Controls.Add(rows);
            Controls.Add(buttons);
            CancelButton = btnClose;

            // Fills the root box, history, destination list and page marks before UiScaler runs,
            // so scaling sees the finished layout.
            ReloadRoot();
            UiScaler.ApplyCurrent(this);
        }

        static Label MakeLabel(string text) => new Label { Text = text, AutoSize = true, ForeColor = Fore, Anchor = AnchorStyles.Left, Margin = new Padding(0, 8, 6, 0) };

        static Button MakeButton(string text) => new Button
        {
            Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(96, 30),
            FlatStyle = FlatStyle.Flat, BackColor = BackInput, ForeColor = Fore, Margin = new Padding(6, 0, 0, 0),
            FlatAppearance = { BorderColor = BtnBorder }
        };

        /// <summary>
        /// Empty when unset, and callers test for empty before touching the disk.
        /// </summary>
        string Root => AppSettings.MaterialFolder ?? "";

        /// <summary>
        /// Empty when nothing is selected, in which case DestDir is the root itself.
        /// </summary>
        string DestRelative => (_cmbDest.SelectedItem as MaterialFolderItem)?.Relative ?? "";

        string DestDir => Path.Combine(Root, DestRelative);

        void ReloadRoot()
        {
            _txtRoot.Text = string.IsNullOrEmpty(Root) ? "（未設定）" : Root;
            _history = ImportHistoryStore.Load(Root);
            ReloadFolders(AppSettings.MaterialSubFolder);
            RefreshPageMarks();
        }

        void ReloadFolders(string select)
        {
            _cmbDest.Items.Clear();
            foreach (var it in MaterialFolders.Build(Root)) _cmbDest.Items.Add(it);
            // FindIndex gives -1 when the saved subfolder is gone, and Math.Max turns that into
            // the first item, and the match ignores case, so a saved "Chars\A" selects an item
            // "chars\a".
            int idx = _cmbDest.Items.Cast<MaterialFolderItem>().ToList().FindIndex(it => string.Equals(it.Relative, select ?? "", StringComparison.OrdinalIgnoreCase));
            if (_cmbDest.Items.Count > 0) _cmbDest.SelectedIndex = Math.Max(0, idx);
        }

        void ChooseRoot()
        {
            using (var dlg = new FolderBrowserDialog { Description = "素材フォルダ（基準）を選んでください", SelectedPath = Root })
            {
                // A cancelled dialog or an empty path leaves all settings untouched.
                if (FolderDialogPlacer.ShowDialog(dlg, this) != DialogResult.OK || string.IsNullOrEmpty(dlg.SelectedPath)) return;
                AppSettings.MaterialFolder = dlg.SelectedPath;
                // The old subfolder belonged to the previous root, so it is cleared.
                AppSettings.MaterialSubFolder = "";
                AppSettings.Save();
            }
            ReloadRoot();
        }

        void CreateFolder()
        {
            if (string.IsNullOrEmpty(Root)) { MessageBox.Show(this, "先に素材フォルダを設定してください。", Text); return; }
            // The dialog starts from the current destination and the last sibling preference.
            using (var dlg = new NewFolderDialog(DestRelative, "", AppSettings.MaterialNewFolderSibling))
            {
                // A null result is treated the same as Cancel.
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.ResultRelative == null) return;
                AppSettings.MaterialNewFolderSibling = dlg.Sibling;
                // On failure the message is shown and the selection stays unchanged.
                try { Directory.CreateDirectory(Path.Combine(Root, dlg.ResultRelative)); }
                catch (Exception ex) { MessageBox.Show(this, "フォルダを作れませんでした。\n" + ex.Message, Text); return; }
                AppSettings.MaterialSubFolder = dlg.ResultRelative;
                AppSettings.Save();
                // Rebuilds the list so the new folder appears and is selected.
                ReloadFolders(dlg.ResultRelative);
            }
        }

        void AddPages()
        {
            using (var dlg = new OpenFileDialog { Multiselect = true, Title = "取り込むページ", Filter = "画像|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp|すべて|*.*" })
            {
                // 取り込み先が空のときは、取り込み元として覚えたフォルダから開く
                bool empty = !Directory.Exists(DestDir) || !Directory.EnumerateFiles(DestDir, "*.png").Any();
                // The remembered source folder is used only when the destination has no PNG yet
                // and that folder still exists, and otherwise the dialog keeps its own default.
                if (empty && Directory.Exists(AppSettings.MaterialImportSourceFolder)) dlg.InitialDirectory = AppSettings.MaterialImportSourceFolder;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Remembers the folder of the first chosen file as the next source folder.
                AppSettings.MaterialImportSourceFolder = Path.GetDirectoryName(dlg.FileNames[0]);
                AppSettings.Save();
                foreach (var f in dlg.FileNames)
                    if (!_lstPages.Items.Cast<PageItem>().Any(p => p.Path == f)) _lstPages.Items.Add(new PageItem { Path = f });
                // With nothing selected, the last item is selected so an import button works at
                // once.
                if (_lstPages.SelectedIndices.Count == 0 && _lstPages.Items.Count > 0) _lstPages.SelectedIndex = _lstPages.Items.Count - 1;
                RefreshPageMarks();
            }
        }

        List<string> SelectedPages() => _lstPages.SelectedItems.Cast<PageItem>().Select(p => p.Path).ToList();

        /// <summary>
        /// Recomputes every item's mark from the current history, and a hash that fails (for
        /// example a missing file) is passed to VisitedAt as null.
        /// </summary>
        void RefreshPageMarks()
        {
            for (int i = 0; i < _lstPages.Items.Count; i++)
            {
                var p = (PageItem)_lstPages.Items[i];
                string hash = null;
                try { hash = ImportHistoryStore.ComputeHash(p.Path); } catch (Exception) { }
                DateTime? at = _history.VisitedAt(hash);
                p.Mark = at.HasValue ? "既読 " + at.Value.ToLocalTime().ToString("yyyy/MM/dd HH:mm") : "未読";
                // Reassigning the item makes the ListBox redraw its text from the updated
                // ToString.
                _lstPages.Items[i] = p;
            }
        }

        /// <summary>ページを取り込む。cut なら切り出し画面で選んだ範囲だけ、そうでなければ画像全体。</summary>
        void ImportPages(List<string> pages, bool cut)
        {
            // Stops before any file work when the root is unset or missing.
            if (string.IsNullOrEmpty(Root) || !Directory.Exists(Root)) { MessageBox.Show(this, "先に素材フォルダを設定してください。", Text); return; }
            if (pages.Count == 0) { MessageBox.Show(this, "取り込むページを選んでください。", Text); return; }
            // Creates the destination if needed, and does nothing when it already exists.
            Directory.CreateDirectory(DestDir);
            _clashForAll = null;
            int saved = 0;
            foreach (string page in pages)
            {
                // The page is marked visited before importing, so it counts as read even if the
                // crop is cancelled or the save fails, and hash errors are ignored.
                try { _history.MarkVisited(ImportHistoryStore.ComputeHash(page)); } catch (Exception) { }
                string stem = Path.GetFileNameWithoutExtension(page);
                var images = new List<Bitmap>();
                try
                {
                    if (cut)
                    {
                        List<Bitmap> crops;
                        // Cancelling the crop dialog moves on to the next page, and the finally
                        // block still runs on an empty list.
                        if (!MaterialEditForm.Ask(this, page, out crops)) continue;
                        images = crops;
                    }
                    else
                    {
                        images.Add(ImageCanvas.ReadBitmap(page));
                    }
                    for (int i = 0; i < images.Count; i++)
                    {
                        // One image keeps the page name, while several are numbered, so three
                        // crops from "p01.jpg" become "（分割）01_p01.png" through "（分割）03_p01.png".
                        string name = images.Count == 1 ? stem + ".png" : string.Format("（分割）{0:00}_{1}.png", i + 1, stem);
                        // Only files actually written are counted, and skipped clashes are not.
                        if (SavePng(images[i], MaterialPage.SanitizeFileName(name))) saved++;
                    }
                }
                catch (Exception ex)
                {
                    // A failing page is reported and the loop continues with the next one.
                    MessageBox.Show(this, "取り込めませんでした: " + Path.GetFileName(page) + "\n" + ex.Message, Text);
                }
                finally { foreach (var b in images) b.Dispose(); }
            }
            // History is written once after all pages, then marks and the folder list are
            // refreshed, keeping the current destination.
            _history.Save();
            RefreshPageMarks();
            ReloadFolders(DestRelative);
            // Reports the count, naming the base folder when the destination is the root.
            _lblInfo.Text = string.Format("{0}枚を取り込みました（{1}）", saved, string.IsNullOrEmpty(DestRelative) ? "基準フォルダ" : DestRelative);
        }

        /// <summary>PNG で保存する。同名があれば上書き／別名／取り込まないを尋ねる。</summary>
        bool SavePng(Bitmap bmp, string fileName)
        {
            // An existing file with this name starts the clash handling below.
            string path = Path.Combine(DestDir, fileName);
            if (File.Exists(path))
            {
                OverwriteChoice choice;
                if (_clashForAll.HasValue) choice = _clashForAll.Value;
                else
                {
                    bool all;
                    // The bytes are read first so the existing file is not held open while it is
                    // shown and then possibly overwritten.
                    using (var ms = new MemoryStream(File.ReadAllBytes(path)))
                    using (var existing = Image.FromStream(ms))
                        choice = MaterialOverwriteConfirmForm.ShowAndAsk(this, existing, bmp, fileName, out all);
                    // When the user chose apply-to-all, the answer is reused for the rest of this
                    // ImportPages run.
                    if (all) _clashForAll = choice;
                }
                if (choice == OverwriteChoice.Skip) return false;
                // Rename saves under a new name from MaterialPage.UniquePath, and any other
                // non-skip choice writes over the existing file.
                if (choice == OverwriteChoice.Rename) path = MaterialPage.UniquePath(DestDir, fileName);
            }
            bmp.Save(path, ImageFormat.Png);
            return true;
        }

        /// <summary>
        /// List entry for one page, holding its full path and the mark shown in brackets before the
        /// file name, such as "[未読] p01.jpg".
        /// </summary>
        sealed class PageItem
        {
            public string Path;
            public string Mark = "未読";
            public override string ToString() => "[" + Mark + "] " + System.IO.Path.GetFileName(Path);
        }
    }
}
