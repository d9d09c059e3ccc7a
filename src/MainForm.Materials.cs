/*
 * Runs the main form's canvas right-click menu and its material and tag tabs. The canvas menu
 * changes its items depending on whether something is selected. The material actions move, trash,
 * rename and split files on disk, and they keep the tag store in step through its Move, CopyMeta,
 * Prune and Save calls. The filter helpers reduce a file name by removing the sequence suffix and
 * a marker, then test its length, its first character or its width-folded text. Tag lists are
 * rebuilt from counts sorted by count, by a stored manual order, or left as returned. The loading
 * flags set during each rebuild are cleared in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace RallaDor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Does nothing until the canvas has an image. A right-click on an item that is not
        /// selected selects it first, so the menu acts on what was under the cursor. A click on
        /// empty space leaves the current selection as it is.
        /// </summary>
        private void Canvas_ContextMenuRequested(object sender, MouseEventArgs e)
        {
            if (!_canvas.HasImage) return;

            var clickLoc = e.Location;
            int hit = _canvas.HitTestCtrl(clickLoc);
            if (hit >= 0 && hit != _canvas.SelectedIdx)
                _canvas.SelectBubble(hit);

            ContextMenuStrip menu = new ContextMenuStrip();
            BubbleData selectedBubble = _canvas.SelectedBubble;

            // With nothing selected, the menu offers adding, pasting, undo and fit-to-window.
            // Paste is greyed out while _clipboard is null, and undo is greyed out while CanUndo
            // is false.
            if (selectedBubble == null)
            {
                AddCanvasMenuItem(menu, "吹き出しを追加", AppSettings.ShortcutAddBubble, delegate { AddBubble(); });
                AddCanvasMenuItem(menu, "スタンプを追加", AppSettings.ShortcutAddStamp, delegate { AddStamp(); });
                // The delegate reads _materialList.SelectedPath when the item is clicked, not when
                // the menu is built.
                AddCanvasMenuItem(menu, "選択中の素材を貼る", AppSettings.ShortcutAddMaterial,
                    delegate { PasteMaterial(_materialList.SelectedPath); });
                AddCanvasMenuItem(menu, "タグから貼る", AppSettings.ShortcutAddTag, delegate { PasteFromTag(); });
                menu.Items.Add(new ToolStripSeparator());
                AddCanvasMenuItem(menu, "貼り付け", "Ctrl+V", delegate { PasteClipboard(); }, _clipboard != null);
                menu.Items.Add(new ToolStripSeparator());
                AddCanvasMenuItem(menu, "元に戻す", "Ctrl+Z", delegate { _canvas.Undo(); }, _canvas.CanUndo);
                AddCanvasMenuItem(menu, "全体表示", "Ctrl+0", delegate { _canvas.FitToWindow(); });
            }
            else
            {
                // The text-edit entry appears only for a bubble without a material. It moves focus
                // to the text box and selects all of its contents.
                if (selectedBubble.IsBubble && !selectedBubble.HasMaterial)
                {
                    AddCanvasMenuItem(menu, "テキスト編集", "F2", delegate
                    {
                        _txtSerifText.Focus();
                        _txtSerifText.SelectAll();
                    });
                    menu.Items.Add(new ToolStripSeparator());
                }
                AddCanvasMenuItem(menu, "コピー", "Ctrl+C", delegate { CopySelectedBubble(); });
                AddCanvasMenuItem(menu, "複製", "Ctrl+D", delegate { DuplicateSelectedBubble(); });
                AddCanvasMenuItem(menu, "貼り付け", "Ctrl+V", delegate { PasteClipboard(); }, _clipboard != null);
                menu.Items.Add(new ToolStripSeparator());
                AddCanvasMenuItem(menu, "削除", "Del", delegate { _canvas.DeleteSelected(); });
                AddCanvasMenuItem(menu, "選択解除", "Esc", delegate { _canvas.Deselect(); });
            }

            // The previous menu is disposed before the new one is stored, so only the latest menu
            // is held. That menu is disposed the next time a menu opens.
            if (_canvasMenu != null) _canvasMenu.Dispose();
            _canvasMenu = menu;
            menu.Show(_canvas, e.Location);
        }

        /// <summary>
        /// Builds one menu item. The key is display text shown next to the label and does not
        /// register a shortcut. A null or empty key leaves that space blank. Items built with
        /// enabled false still get the Click handler, but WinForms does not raise Click for
        /// disabled items.
        /// </summary>
        private static void AddCanvasMenuItem(ContextMenuStrip menu, string text, string key, Action act,
            bool enabled = true)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            item.Enabled = enabled;
            if (!string.IsNullOrEmpty(key)) item.ShortcutKeyDisplayString = key;
            item.Click += delegate { act(); };
            menu.Items.Add(item);
        }

        private void ShowShortcutHelp()
        {
            using (ShortcutHelpForm dlg = new ShortcutHelpForm(this))
                dlg.ShowDialog(this);
        }

        /// <summary>
        /// Skips the prompt when the canvas holds no bubbles. ClearAll runs only on an explicit
        /// Yes.
        /// </summary>
        private void ConfirmClearAll()
        {
            if (_canvas.Bubbles.Count == 0) return;
            if (MessageBox.Show(this, "すべての吹き出し・スタンプを削除しますか？", "確認",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                _canvas.ClearAll();
        }

        /// <summary>
        /// The dialog result is not checked. The material list and trial status are refreshed every
        /// time the dialog closes.
        /// </summary>
        private void OpenMaterialImport()
        {
            using (MaterialImportForm dlg = new MaterialImportForm(this))
            {
                dlg.ShowDialog(this);
            }

            RefreshMaterialList();
            UpdateTrialStatus();
        }

        /// <summary>
        /// Returns the empty string when nothing is selected. That matches the empty tag of the
        /// first entry that RefreshTagFilter adds.
        /// </summary>
        private string SelectedTagFilter()
        {
            TagFilterItem item = _cmbMaterialTag.SelectedItem as TagFilterItem;
            return item == null ? "" : item.Tag;
        }

        /// <summary>
        /// Falls back to the empty relative path when nothing, or a different item type, is
        /// selected.
        /// </summary>
        private string CurrentMaterialFolderRel()
        {
            return (_cmbMaterialFolder.SelectedItem as MaterialFolderItem)?.Relative ?? "";
        }

        /// <summary>
        /// Switches the material tab to the folder that holds the file and selects the file there.
        /// It returns silently when there is no material folder, when the path is empty, when the
        /// file does not exist, or when the file lies outside the material folder.
        /// </summary>
        private void SelectMaterialInTab(string materialPath)
        {
            string materialFolder = AppSettings.MaterialFolder ?? "";
            if (string.IsNullOrEmpty(materialFolder) || string.IsNullOrEmpty(materialPath))
                return;
            if (!File.Exists(materialPath))
                return;

            // Both sides get a trailing separator before the prefix test, and case is ignored.
            // This stops root C:\Mat from matching C:\Materials\x, because "C:\Materials\x\" does
            // not start with "C:\Mat\".
            string root = Path.GetFullPath(materialFolder).TrimEnd(Path.DirectorySeparatorChar);
            string dir = Path.GetFullPath(Path.GetDirectoryName(materialPath) ?? "");
            if (!(dir + Path.DirectorySeparatorChar).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return;

            // This is the relative path of the file's folder below the root. Example: root C:\M
            // and folder C:\M\a\b give a\b. A file directly in the root gives the empty string.
            string relative = dir
                .Substring(root.Length)
                .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            int targetIndex = -1;
            for (int i = 0; i < _cmbMaterialFolder.Items.Count; i++)
            {
                if (string.Equals(
                        (_cmbMaterialFolder.Items[i] as MaterialFolderItem)?.Relative, relative,
                        StringComparison.OrdinalIgnoreCase))
                {
                    targetIndex = i;
                    break;
                }
            }

            // Shows an error when no folder entry has that relative path, compared ignoring case.
            if (targetIndex < 0)
            {
                ShowError("素材タブのカテゴリ一覧に見つかりませんでした（基準フォルダの変更後など）");
                return;
            }

            // Resets the tag filter to index 0, the no-filter entry, before switching folders, so
            // an active filter cannot hide the file.
            if (_cmbMaterialTag.SelectedIndex > 0) _cmbMaterialTag.SelectedIndex = 0;
            if (_cmbMaterialFolder.SelectedIndex != targetIndex) _cmbMaterialFolder.SelectedIndex = targetIndex;

            _materialList.SelectPath(materialPath);
            // Success is checked by reading SelectedPath back and comparing it exactly, with case
            // counted.
            if (_materialList.SelectedPath != materialPath)
                ShowError("素材タブで選択できませんでした: " + Path.GetFileNameWithoutExtension(materialPath));
        }

        /// <summary>
        /// Rebuilds the tag filter from AllTagsIn for the current folder and the subfolder setting.
        /// It then reselects the previously chosen tag by name, falling back to index 0 when that
        /// tag is gone. _materialLoading stays true throughout, and the finally block clears it
        /// even if AllTagsIn throws.
        /// </summary>
        private void RefreshTagFilter()
        {
            string current = SelectedTagFilter();
            _materialLoading = true;
            try
            {
                _cmbMaterialTag.Items.Clear();
                // Entry 0 always has an empty tag, so SelectedTagFilter returns the same empty
                // string for it as for no selection.
                _cmbMaterialTag.Items.Add(new TagFilterItem { Tag = "", Display = "絞込：なし" });
                foreach (KeyValuePair<string, int> kv in _tags.AllTagsIn(
                             CurrentMaterialFolderRel(), AppSettings.MaterialIncludeSubfolders))
                {
                    _cmbMaterialTag.Items.Add(new TagFilterItem
                    {
                        Tag = kv.Key, Display = string.Format("絞込：{0} ({1})", kv.Key, kv.Value)
                    });
                }

                int index = 0;
                for (int i = 0; i < _cmbMaterialTag.Items.Count; i++)
                {
                    // Exact, case-sensitive match against the tag that was remembered before
                    // Clear.
                    if (((TagFilterItem)_cmbMaterialTag.Items[i]).Tag != current) continue;
                    index = i;
                    break;
                }

                _cmbMaterialTag.SelectedIndex = index;
            }
            finally
            {
                _materialLoading = false;
            }
        }

        /// <summary>
        /// Does the same rebuild as RefreshTagFilter, but for the apply-tag box, without a
        /// no-filter entry, and under _tagLoading instead of _materialLoading. With no tags, the
        /// box is left empty with no selection, so SelectedApplyTag returns null.
        /// </summary>
        private void RefreshMaterialTagList()
        {
            string current = SelectedApplyTag();
            _tagLoading = true;
            try
            {
                _cmbMaterialTagApply.Items.Clear();
                foreach (KeyValuePair<string, int> kv in _tags.AllTagsIn(
                             CurrentMaterialFolderRel(), AppSettings.MaterialIncludeSubfolders))
                {
                    _cmbMaterialTagApply.Items.Add(new TagItem
                    {
                        Name = kv.Key,
                        Label = string.Format("タグ：{0} ({1})", kv.Key, kv.Value)
                    });
                }

                // The index is set only when items exist, because setting SelectedIndex to 0 on an
                // empty ComboBox throws.
                if (_cmbMaterialTagApply.Items.Count > 0)
                {
                    int index = 0;
                    for (int i = 0; i < _cmbMaterialTagApply.Items.Count; i++)
                    {
                        if (((TagItem)_cmbMaterialTagApply.Items[i]).Name != current) continue;
                        index = i;
                        break;
                    }

                    _cmbMaterialTagApply.SelectedIndex = index;
                }
            }
            finally
            {
                _tagLoading = false;
            }
        }

        /// <summary>
        /// Null, not the empty string, means no tag. ApplyMaterialTag checks for null to ask the
        /// user to create a tag first.
        /// </summary>
        private string SelectedApplyTag()
        {
            TagItem item = _cmbMaterialTagApply.SelectedItem as TagItem;
            return item == null ? null : item.Name;
        }

        /// <summary>
        /// Moves the selected files into a folder chosen in a dialog. Name clashes are resolved
        /// through UniquePath, and each file's tag entry moves with it.
        /// </summary>
        private void MoveSelectedMaterials()
        {
            string folder = AppSettings.MaterialFolder ?? "";
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                ShowWarn("先に素材フォルダを設定してください");
                return;
            }

            List<string> items = _materialList.SelectedPaths;
            if (items.Count == 0)
            {
                ShowWarn("一覧で素材を選んでください");
                return;
            }

            string destRel;
            using (MaterialMoveForm dlg = new MaterialMoveForm(folder, items.Count, AppSettings.MaterialSubFolder))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                destRel = dlg.DestRelative;
            }

            // An empty destination from the dialog means the material folder itself.
            string dest = string.IsNullOrEmpty(destRel) ? folder : Path.Combine(folder, destRel);
            int moved = 0;
            int same = 0;
            try
            {
                Directory.CreateDirectory(dest);
                foreach (string from in items)
                {
                    // Files already in the destination are counted rather than moved. A trailing
                    // separator is trimmed from dest because GetDirectoryName returns the folder
                    // without one.
                    if (string.Equals(Path.GetDirectoryName(from), dest.TrimEnd(Path.DirectorySeparatorChar),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        same++;
                        continue;
                    }

                    string path = UniquePath(dest, Path.GetFileName(from));
                    // The file moves first, then the tag entry. If File.Move throws, that file's
                    // tag entry is untouched, and files moved before it keep their updated
                    // entries.
                    File.Move(from, path);
                    _tags.Move(from, path);
                    moved++;
                }
            }
            catch (Exception ex)
            {
                // The tag store is saved on failure too, so the entries for files already moved
                // are written to match the files.
                _tags.Save();
                MessageBox.Show(this, "移動に失敗しました。\n\n" + ex.Message, "素材の移動",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                RefreshMaterialList();
                return;
            }

            _tags.Save();
            RefreshMaterialList();
            SyncMaterialRenameBox();
            // Example: 5 selected files with 2 already in the destination give a message of 3
            // moved, plus a note about 2.
            string message = string.Format("{0}個を移動しました", moved);
            if (same > 0) message += string.Format("（{0}個は既に移動先にありました）", same);
            ShowStatus(message);
        }

        /// <summary>
        /// Sends the selected files to MaterialTrash after a Yes/No prompt whose default button is
        /// No. Each file is tried on its own, and a failure is counted while the loop goes on.
        /// </summary>
        private void DeleteSelectedMaterials()
        {
            List<string> items = _materialList.SelectedPaths;
            if (items.Count == 0)
            {
                ShowWarn("一覧で素材を選んでください");
                return;
            }

            string text = items.Count == 1
                ? string.Format("「{0}」を{1}へ移動しますか？", Path.GetFileName(items[0]), MaterialTrash.FolderName)
                : string.Format("選んでいる素材 {0}個を{1}へ移動しますか？", items.Count, MaterialTrash.FolderName);
            if (MessageBox.Show(this, text, "素材の削除", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != System.Windows.Forms.DialogResult.Yes) return;

            string folder = AppSettings.MaterialFolder ?? "";
            int moved = 0;
            int failed = 0;
            foreach (string path in items)
            {
                try
                {
                    MaterialTrash.Move(folder, path);
                    moved++;
                }
                catch (Exception)
                {
                    failed++;
                }
            }

            // Prune and Save run once after all moves. OfferSequenceCleanup receives the whole
            // selection, including files that failed to move, and null as its last argument.
            _tags.Prune();
            _tags.Save();
            MaterialTrash.OfferSequenceCleanup(this, items, _tags, null);
            RefreshMaterialList();
            SyncMaterialRenameBox();
            string message = string.Format("{0}個を{1}へ移動しました", moved, MaterialTrash.FolderName);
            if (failed > 0)
            {
                message += string.Format("（{0}個は失敗しました）", failed);
                ShowWarn(message);
            }
            else ShowStatus(message);
        }

        /// <summary>
        /// Fills the rename box with the name without extension only when exactly one file is
        /// selected. Otherwise the box is cleared.
        /// </summary>
        private void SyncMaterialRenameBox()
        {
            List<string> items = _materialList.SelectedPaths;
            _txtMaterialRename.Text = items.Count == 1 ? Path.GetFileNameWithoutExtension(items[0]) : "";
        }

        /// <summary>
        /// Renames the one selected file. The new name is trimmed, rejected if empty or if it holds
        /// invalid file-name characters, and the original extension is kept.
        /// </summary>
        private void RenameSelectedMaterial()
        {
            List<string> items = _materialList.SelectedPaths;
            if (items.Count != 1)
            {
                ShowWarn("名前を変える素材を1つだけ選んでください");
                return;
            }

            string name = (_txtMaterialRename.Text ?? "").Trim();
            if (name.Length == 0)
            {
                ShowWarn("新しい名前を入力してください");
                return;
            }

            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                ShowWarn("ファイル名に使えない文字が含まれています");
                return;
            }

            string from = items[0];
            string to = Path.Combine(Path.GetDirectoryName(from), name + Path.GetExtension(from));
            // The comparison ignores case, so a change of letter case alone counts as no change
            // and is refused.
            if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
            {
                ShowWarn("名前は変わっていません");
                return;
            }

            // On a clash, the user can accept a numbered name from UniquePath. Declining returns
            // without changing anything.
            if (File.Exists(to))
            {
                if (MessageBox.Show(this, string.Format("「{0}」は既にあります。\n連番を付けて続けますか？", Path.GetFileName(to)),
                        "素材の名前変更", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation,
                        MessageBoxDefaultButton.Button1) !=
                    System.Windows.Forms.DialogResult.Yes) return;
                to = UniquePath(Path.GetDirectoryName(from), name + Path.GetExtension(from));
            }

            // The tag move and save run only after File.Move has succeeded.
            try
            {
                File.Move(from, to);
                _tags.Move(from, to);
                _tags.Save();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "名前の変更に失敗しました。\n\n" + ex.Message, "素材の名前変更",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // The old path and the new path are passed as parallel one-element arrays.
            MaterialTrash.OfferSequenceCleanup(this, new[] { from }, _tags, new[] { to });
            RefreshMaterialList();
            _materialList.SelectPath(to, false);
            SyncMaterialRenameBox();
            ShowStatus(string.Format("「{0}」に変更しました", Path.GetFileName(to)));
        }

        /// <summary>
        /// Ask returning false cancels. Otherwise, cells holds the bitmaps to write in place of the
        /// original file, which goes to the trash first.
        /// </summary>
        private void EditSelectedMaterial()
        {
            List<string> items = _materialList.SelectedPaths;
            if (items.Count != 1)
            {
                ShowWarn("編集する素材を1つだけ選んでください");
                return;
            }

            string origin = items[0];
            if (!File.Exists(origin))
            {
                ShowError("素材が見つかりません");
                return;
            }

            List<System.Drawing.Bitmap> cells;
            if (!MaterialEditForm.Ask(this, origin, out cells))
            {
                return;
            }

            string dir = Path.GetDirectoryName(origin);
            string stem = Path.GetFileNameWithoutExtension(origin);
            var names = new List<string>();
            // A single cell keeps the original file name, extension included. The data written
            // below is always PNG.
            if (cells.Count == 1) names.Add(Path.GetFileName(origin));
            else
            {
                // Removes the marker from the stem so that it appears only once in each new name.
                string baseName = stem.Replace("（分割）", "");
                int next = 1;
                for (int i = 0; i < cells.Count; i++)
                {
                    // next keeps rising across cells and skips names held by other files. A name
                    // equal to the original is allowed, because the original moves to the trash
                    // before saving. Example: with 01 taken, three cells get 02, 03 and 04.
                    string name = string.Format("（分割）{0:00}_{1}.png", next++, baseName);
                    string p = Path.Combine(dir, name);
                    while (File.Exists(p) && !string.Equals(p, origin, StringComparison.OrdinalIgnoreCase))
                        p = Path.Combine(dir, name = string.Format("（分割）{0:00}_{1}.png", next++, baseName));
                    names.Add(name);
                }
            }

            string folder = AppSettings.MaterialFolder ?? "";
            var result = new List<string>();
            try
            {
                // The original is moved to the trash before any cell is written, which frees its
                // name. If that move throws, nothing is written.
                MaterialTrash.Move(folder, origin);
                for (int i = 0; i < cells.Count && i < names.Count; i++)
                {
                    string path = Path.Combine(dir, names[i]);
                    cells[i].Save(path, System.Drawing.Imaging.ImageFormat.Png);
                    result.Add(path);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "切り出しに失敗しました。\n\n" + ex.Message, "素材の編集",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                RefreshMaterialList();
                return;
            }
            finally
            {
                // The bitmaps are disposed whether saving succeeded or threw.
                foreach (System.Drawing.Bitmap c in cells) c.Dispose();
            }

            // Tag data is copied from the original path to each new file before Prune and Save
            // run.
            foreach (string path in result) _tags.CopyMeta(origin, path);
            _tags.Prune();
            _tags.Save();
            RefreshMaterialList();
            if (result.Count > 0) _materialList.SelectPath(result[0]);
            SyncMaterialRenameBox();
            ShowStatus(result.Count == 1
                ? string.Format("「{0}」を切り出しました", Path.GetFileName(result[0]))
                : string.Format("{0} 個に分割しました", result.Count));
        }

        private static bool IsSequenceNumbered(string path)
        {
            return SeqSuffixPattern.IsMatch(Path.GetFileNameWithoutExtension(path));
        }

        /// <summary>
        /// Returns true when some PNG in the same folder has a stem that, with SeqSuffixPattern
        /// removed, equals this file's stem, ignoring case. The set of these bases is built once
        /// per folder and stored in cache. An enumeration error leaves an empty or partial set,
        /// which is cached anyway.
        /// </summary>
        private static bool IsSequenceBase(string path, Dictionary<string, HashSet<string>> cache)
        {
            string dir = Path.GetDirectoryName(path) ?? "";
            HashSet<string> bases;
            if (!cache.TryGetValue(dir, out bases))
            {
                bases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    foreach (string file in Directory.EnumerateFiles(dir, "*.png"))
                    {
                        string stem = Path.GetFileNameWithoutExtension(file);
                        if (SeqSuffixPattern.IsMatch(stem))
                            bases.Add(SeqSuffixPattern.Replace(stem, ""));
                    }
                }
                catch (Exception)
                {
                }

                cache[dir] = bases;
            }

            return bases.Contains(Path.GetFileNameWithoutExtension(path));
        }

        /// <summary>
        /// Gives the name used by the length and kind filters: the stem with the sequence suffix
        /// removed and every occurrence of the marker removed.
        /// </summary>
        private static string FilterName(string path)
        {
            string name = Path.GetFileNameWithoutExtension(path) ?? "";
            name = SeqSuffixPattern.Replace(name, "");
            return name.Replace("（分割）", "");
        }

        // 名前の長さ。0=すべて / 1=6以下 / 2=7〜15 / 3=16以上
        private static bool MatchesNameLength(string path, int idx)
        {
            // Example: a name of 10 characters after FilterName matches only case 2. Values
            // outside 1 to 3 do not filter.
            if (idx <= 0) return true;
            int len = FilterName(path).Length;
            switch (idx)
            {
                case 1: return len <= 6;
                case 2: return len >= 7 && len <= 15;
                case 3: return len >= 16;
                default: return true;
            }
        }

        // 名前の種類。0=すべて / 1=「゛」を含む / 2=漢字・ひらがな・カタカナを含まない（IsKanaOrKanji 参照）
        // / 3=「（白）」「（黒）」を含む / 4=あ行始まり / 5=は行始まり / 6=ん始まり / 7=その他
        private static bool MatchesNameKind(string path, int idx)
        {
            // An empty name after FilterName never matches a kind filter, not even case 7.
            if (idx <= 0) return true;
            string name = FilterName(path);
            if (name.Length == 0) return false;
            switch (idx)
            {
                case 1: return name.IndexOf('゛') >= 0;
                // Relies on the ranges in IsKanaOrKanji. The long vowel mark and half-width
                // katakana fall outside them, so a name made only of those still matches here.
                case 2: return !name.Any(IsKanaOrKanji);
                case 3: return name.Contains("（白）") || name.Contains("（黒）");
                case 4: return HeadIsIn(name, "あいうえおアイウエオぁぃぅぇぉ");                 // あ行
                case 5: return HeadIsIn(name, "はひふへほハヒフヘホばびぶべぼぱぴぷぺぽ");        // は行（濁音・半濁音含む）
                case 6: return HeadIsIn(name, "んン");                                            // ん行
                // Tests only the first character, against the union of the sets used in cases 4 to
                // 6.
                case 7: return !HeadIsIn(name,
                          "あいうえおアイウエオぁぃぅぇぉはひふへほハヒフヘホばびぶべぼぱぴぷぺぽんン");
                default: return true;
            }
        }

        /// <summary>
        /// Looks at a single UTF-16 char, so a surrogate pair at the start never matches.
        /// </summary>
        private static bool HeadIsIn(string s, string set)
        {
            return s.Length > 0 && set.IndexOf(s[0]) >= 0;
        }

        // 全角・半角を揃えて比べる（NFKC）。名前の先頭から／名前のどこにあっても一致
        private static string WidthFold(string s)
        {
            // NFKC maps full-width letters and digits to their ordinary forms, so "Ａ１" becomes
            // "A1" and either spelling matches. Null gives the empty string.
            return string.IsNullOrEmpty(s) ? "" : s.Normalize(NormalizationForm.FormKC);
        }

        /// <summary>
        /// folded must already have passed through WidthFold, because only the file name is folded
        /// here. head chooses a prefix match over a substring match, and both ignore case.
        /// </summary>
        private static bool MatchesNameHas(string path, string folded, bool head)
        {
            if (folded.Length == 0) return true;   // 空欄は絞り込まない
            string name = WidthFold(Path.GetFileNameWithoutExtension(path));
            return head ? name.StartsWith(folded, StringComparison.OrdinalIgnoreCase)
                        : name.IndexOf(folded, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsKanaOrKanji(char c)
        {
            return (c >= 0x3041 && c <= 0x3093) ||   // ひらがな
                   (c >= 0x30A1 && c <= 0x30F6) ||   // カタカナ
                   (c >= 0x4E00 && c <= 0x9FFF);     // 漢字
        }

        /// <summary>
        /// Opens the batch dialog on every listed path and wires the list's marks to the dialog's
        /// pending state while it is shown. The mark delegates refer to the dialog, so they are
        /// reset to null once the using block has disposed it.
        /// </summary>
        private void OpenMaterialBatchCuration()
        {
            List<string> paths = _materialList.AllPaths;
            if (paths.Count == 0)
            {
                ShowWarn("一覧に素材がありません");
                return;
            }

            using (MaterialBatchCurationForm dlg = new MaterialBatchCurationForm(paths, _tags))
            {
                dlg.PendingChanged += delegate { _materialList.Invalidate(); };
                dlg.CurrentChanged += delegate { _materialList.SelectPath(dlg.CurrentPath); };
                _materialList.PendingDeleteMark = dlg.IsPendingDelete;
                _materialList.PendingRenameMark = dlg.PendingRenameNameOf;
                MaterialBatchCurationForm.ShowNextToOwner(dlg, this);
            }

            _materialList.PendingDeleteMark = null;
            _materialList.PendingRenameMark = null;
            _materialList.Invalidate();
            RefreshMaterialList();
            SyncMaterialRenameBox();
        }

        private static string UniquePath(string dir, string fileName)
        {
            return MaterialPage.UniquePath(dir, fileName);
        }

        /// <summary>
        /// Adds or removes the chosen apply tag on every selected file. It then saves, and rebuilds
        /// the tag filter, the tag tab and the material list.
        /// </summary>
        private void ApplyMaterialTag(bool add)
        {
            string tag = SelectedApplyTag();
            if (tag == null)
            {
                ShowWarn("タグタブでタグを作ってください");
                return;
            }

            List<string> items = _materialList.SelectedPaths;
            if (items.Count == 0)
            {
                ShowWarn("一覧で素材を選んでください");
                return;
            }

            foreach (string path in items)
            {
                if (add) _tags.Add(path, tag);
                else _tags.Remove(path, tag);
            }

            _tags.Save();
            RefreshTagFilter();
            RefreshTagTab();
            LoadMaterialList();
            ShowStatus(string.Format("素材 {0}個の「{1}」を{2}", items.Count, tag, add ? "付けました" : "外しました"));
        }

        /// <summary>
        /// Read-only view of _tagLoading, which is true while the tag list or the apply-tag box is
        /// being refilled.
        /// </summary>
        private bool TagListBuilding
        {
            get { return _tagLoading; }
        }

        // 一覧に出すタグ。素材側は素材のタグから、単語側は単語集から集計する。
        // 「_未設定」だけは実タグではなく「まだカテゴリの無い単語」なので、カテゴリの方の一覧だけに足す。
        private List<KeyValuePair<string, int>> CurrentTagCounts()
        {
            List<KeyValuePair<string, int>> counts;
            IReadOnlyList<string> order;
            // head gets a value only for categories. It is inserted at index 0 after sorting, so
            // it stays first in every sort mode.
            KeyValuePair<string, int>? head = null;
            switch (_tagTarget)
            {
                case TagTarget.SerifTag:
                    counts = WordStore.AllTags();
                    order = WordStore.DeclaredTagOrder;
                    break;
                case TagTarget.SerifCategory:
                    counts = WordStore.AllCategories();
                    order = WordStore.DeclaredCategoryOrder;
                    head = new KeyValuePair<string, int>(WordStore.UncategorizedName, WordStore.UncategorizedCount);
                    break;
                default:
                    counts = _tags.AllTags();
                    order = _tags.DeclaredOrder;
                    break;
            }

            List<KeyValuePair<string, int>> sorted;
            switch (_tagSortMode)
            {
                // Highest count first, with ties broken by name ignoring case.
                case TagSortMode.Count:
                    sorted = counts.OrderByDescending(kv => kv.Value)
                        .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).ToList();
                    break;
                case TagSortMode.Manual:
                    // 手で決めた順（DeclaredOrder）に並べ、並べていないタグは名前順で後ろへ回す。
                    // タグを新しく付けても（集計が変わっても）手で決めた順はそのまま
                    var byName = counts.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
                    sorted = new List<KeyValuePair<string, int>>();
                    foreach (string n in order)
                    {
                        int v;
                        if (!byName.TryGetValue(n, out v)) continue;
                        sorted.Add(new KeyValuePair<string, int>(n, v));
                        // Removing each matched name leaves byName holding only the tags missing
                        // from the saved order, and the next loop appends those by name. Example:
                        // order [b, a] and counts {a, b, c} give b, a, c. Names in the order that
                        // have no count are skipped.
                        byName.Remove(n);
                    }

                    foreach (KeyValuePair<string, int> kv in byName.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
                        sorted.Add(kv);
                    break;
                default:
                    // Any other mode keeps the order the store returned.
                    sorted = counts;
                    break;
            }

            if (head.HasValue) sorted.Insert(0, head.Value);
            return sorted;
        }

        private string TagTargetNoun
        {
            get { return _tagTarget == TagTarget.SerifCategory ? "カテゴリ" : "タグ"; }
        }

        // タグ一覧をドラッグして順序を入れ替える
        //   素材のタグとセリフの単語のタグ／カテゴリは別の集合なので、並べ替えもそれぞれにしか効かせない。
        //   「_未設定」はカテゴリの方の並びには入れない（先頭に固定して動かせない）
        private void ReorderTagsByDrag(TagItem dragged, Point clientPoint)
        {
            if (dragged == null) return;

            bool isCategory = _tagTarget == TagTarget.SerifCategory;
            // The order is built from the list as shown, so it covers exactly the visible tags.
            // For categories, the uncategorized entry is left out.
            var order = _lstTags.Items.Cast<TagItem>().Select(t => t.Name)
                .Where(n => !isCategory || !string.Equals(n, WordStore.UncategorizedName, StringComparison.Ordinal)).ToList();
            if (!order.Contains(dragged.Name)) return;

            // ドロップした先の項目の位置へ差し込む（その項目より前のタグの後ろ）。
            // 一覧の外・末尾の外へ落とした時は一番後ろへ回る
            int hover = _lstTags.IndexFromPoint(clientPoint);
            string anchor = null;
            if (hover >= 0 && hover < _lstTags.Items.Count)
            {
                string hovered = ((TagItem)_lstTags.Items[hover]).Name;
                anchor = isCategory && string.Equals(hovered, WordStore.UncategorizedName, StringComparison.Ordinal)
                    ? (order.Count > 0 ? order[0] : null)   // 「_未設定」に重ねて離したら先頭へ入る
                    : hovered;
            }

            // Dropped onto itself, the tag stays where it is.
            if (string.Equals(anchor, dragged.Name, StringComparison.Ordinal)) return;
            order.Remove(dragged.Name);
            // An anchor missing from the order gives IndexOf -1, and Math.Max turns that into the
            // front of the list. Without the clamp, Insert would throw.
            int insertAt = anchor == null ? order.Count : Math.Max(0, order.IndexOf(anchor));
            // Example: with order [a, b, c], dragging c onto a gives [c, a, b]. Dragging a onto c
            // gives [b, a, c], because a is removed before c's index is read, so the dragged tag
            // lands just before the anchor.
            order.Insert(insertAt, dragged.Name);

            // Only the store that matches the current target receives the new order and is saved.
            switch (_tagTarget)
            {
                case TagTarget.Material:
                    _tags.Reorder(order);
                    _tags.Save();
                    break;
                case TagTarget.SerifTag:
                    WordStore.ReorderTags(order);
                    WordStore.Save();
                    break;
                case TagTarget.SerifCategory:
                    WordStore.ReorderCategories(order);
                    WordStore.Save();
                    break;
            }

            // 手で決めた順を見せる
            if (_tagSortMode != TagSortMode.Manual)
            {
                // The cast assumes the sort combo's entries follow the enum order. In this branch
                // no rebuild is called from here; the list is rebuilt directly only when Manual
                // was already active.
                _tagSortMode = TagSortMode.Manual;
                _cmbTagSort.SelectedIndex = (int)TagSortMode.Manual;
            }
            else RefreshTagTab();
        }

        /// <summary>
        /// Refills the tag list from CurrentTagCounts. The previous tag is reselected by name only
        /// after _tagLoading has been cleared, so that selection change happens with the flag off.
        /// </summary>
        private void RefreshTagTab()
        {
            string current = SelectedTagName();
            _tagLoading = true;
            try
            {
                _lstTags.Items.Clear();
                foreach (KeyValuePair<string, int> kv in CurrentTagCounts())
                {
                    _lstTags.Items.Add(new TagItem
                    {
                        Name = kv.Key, Label = string.Format("{0}   ({1})", kv.Key, kv.Value)
                    });
                }
            }
            finally
            {
                _tagLoading = false;
            }

            if (current != null) SelectTagName(current);
            UpdateTagTargetLabel();
        }

        private void UpdateTagTargetLabel()
        {
            switch (_tagTarget)
            {
                case TagTarget.SerifTag: _lblTagTarget.Text = "単語への付け外しはセリフタブで行います"; break;
                case TagTarget.SerifCategory: _lblTagTarget.Text = "単語のカテゴリ選びはセリフタブで行います"; break;
                default: _lblTagTarget.Text = "素材への付け外しは素材タブで行います"; break;
            }
        }

        private string SelectedTagName()
        {
            TagItem item = _lstTags.SelectedItem as TagItem;
            return item == null ? null : item.Name;
        }

        /// <summary>
        /// Leaves the selection unchanged when no item has exactly that name.
        /// </summary>
        private void SelectTagName(string name)
        {
            for (int i = 0; i < _lstTags.Items.Count; i++)
            {
                if (((TagItem)_lstTags.Items[i]).Name != name) continue;
                _lstTags.SelectedIndex = i;
                break;
            }
        }
    }
}
