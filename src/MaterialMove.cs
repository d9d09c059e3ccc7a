/*
 * Shows a fixed-size dialog for choosing where a number of PNG materials should go, among the root
 * folder and the folders under it. MaterialFolders.Build walks the tree once, counting PNGs per
 * folder both directly and including subfolders, and skips paths that MaterialTrash.IsPathInTrash
 * reports. It returns one MaterialFolderItem per folder, whose Display text fills the drop-down.
 * Reload rebuilds that list and reselects a relative path, and the new-folder button creates a
 * folder under the current choice and then calls Reload to select it. Pressing OK copies the
 * chosen relative path into DestRelative, where an empty string means the root itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RallaDor
{
    public class MaterialMoveForm : Form
    {
        /// <summary>
        /// Never null: a null root becomes "", for which Build returns no rows and the drop-down
        /// stays empty.
        /// </summary>
        private readonly string _root;
        private ComboBox _cmb;

        private static readonly Color BackDark = Color.FromArgb(42, 30, 0);
        private static readonly Color BackInput = Color.FromArgb(26, 18, 0);
        private static readonly Color Fore = Color.FromArgb(255, 248, 224);
        private static readonly Color Accent = Color.FromArgb(200, 168, 74);
        private static readonly Color BtnFace = Color.FromArgb(58, 44, 0);
        private static readonly Color BtnBorder = Color.FromArgb(90, 68, 0);

        /// <summary>選んだ移動先（素材の基準フォルダから見た相対。空は基準フォルダ）</summary>
        public string DestRelative { get; private set; }

        public MaterialMoveForm(string root, int count, string current)
        {
            _root = root ?? "";
            Text = "素材の移動";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(460, 150);
            BackColor = BackDark;
            ForeColor = Fore;
            Font = new Font("Meiryo UI", 9);
            Padding = new Padding(12, 12, 12, 0);

            var label = new Label
            {
                Text = string.Format("素材 {0}個の移動先", count),
                Dock = DockStyle.Top,
                ForeColor = Accent,
                TextAlign = ContentAlignment.MiddleLeft
            };
            // Sizes the docked label to its text height plus a few pixels, because a Top-docked
            // label otherwise keeps its default height.
            label.Height = label.PreferredHeight + 6;

            _cmb = new ComboBox
            {
                Dock = DockStyle.Top,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = BackInput,
                ForeColor = Fore
            };

            var btnNew = MakeButton("新しいフォルダ...", false);
            btnNew.Click += (s, e) => CreateFolder();

            var btnOk = MakeButton("移動", true);
            btnOk.BackColor = Color.FromArgb(0x1E, 0x64, 0x32);
            btnOk.DialogResult = DialogResult.OK;
            // This handler is the only place DestRelative is assigned, so after Cancel or closing
            // the window it stays null rather than "".
            btnOk.Click += (s, e) => DestRelative = SelectedRelative();

            var btnCancel = MakeButton("キャンセル", false);
            btnCancel.DialogResult = DialogResult.Cancel;

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 46,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                BackColor = BackDark,
                Padding = new Padding(0, 8, 0, 8)
            };
            // The panel flows right to left, so the first control added sits rightmost: Cancel on
            // the far right, then Move, then the new-folder button on the left.
            buttons.Controls.Add(btnCancel);
            buttons.Controls.Add(btnOk);
            buttons.Controls.Add(btnNew);

            var spacer = new Panel { Dock = DockStyle.Top, Height = 8 };

            // Top-docked controls are laid out in reverse order of adding, so the label ends up on
            // top, the combo below it and the spacer under that, with the buttons at the bottom.
            Controls.Add(spacer);
            Controls.Add(_cmb);
            Controls.Add(label);
            Controls.Add(buttons);
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            // The list must be filled before scaling so that the scaled layout applies to the
            // final controls.
            Reload(current);
            UiScaler.ApplyCurrent(this);
        }

        private Button MakeButton(string text, bool bold)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(88, 32),
                Margin = new Padding(4, 0, 4, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = BtnFace,
                ForeColor = Fore,
                Font = new Font("Meiryo UI", 9, bold ? FontStyle.Bold : FontStyle.Regular),
                FlatAppearance = { BorderColor = BtnBorder }
            };
        }

        private string SelectedRelative()
        {
            var item = _cmb.SelectedItem as MaterialFolderItem;
            // With no row selected this returns "", which is the same value the root row carries.
            return item != null ? item.Relative : "";
        }

        /// <summary>フォルダ一覧を作り直し、select を選んだ状態にする</summary>
        private void Reload(string select)
        {
            // Rows are matched against select case-insensitively; a null select, or one that
            // matches no row, falls back to index 0, which is always the root row when any rows
            // exist.
            _cmb.Items.Clear();
            foreach (var item in MaterialFolders.Build(_root)) _cmb.Items.Add(item);
            // An empty list leaves no selection, and SelectedRelative then yields "".
            if (_cmb.Items.Count == 0) return;

            int idx = 0;
            for (int i = 0; i < _cmb.Items.Count; i++)
            {
                var it = (MaterialFolderItem)_cmb.Items[i];
                if (string.Equals(it.Relative, select ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    idx = i;
                    break;
                }
            }
            _cmb.SelectedIndex = idx;
        }

        private void CreateFolder()
        {
            string under = SelectedRelative();
            string place = string.IsNullOrEmpty(under) ? "基準フォルダ" : under;
            string name = InputDialog.Ask(this, "フォルダの作成", place + " の下に作る名前", "");
            // A null answer is treated as the user cancelling, and nothing is created.
            if (name == null) return;

            // The new name goes under the selected folder; for example, selection "A" and input
            // "B" give rel "A\B" on Windows, the same separator form that Build uses for Relative.
            string rel = string.IsNullOrEmpty(under)
                ? MaterialPage.SanitizeFileName(name)
                : Path.Combine(under, MaterialPage.SanitizeFileName(name));

            try
            {
                // CreateDirectory also succeeds when the folder already exists, so an existing
                // name simply ends up selected.
                Directory.CreateDirectory(Path.Combine(_root, rel));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "作れませんでした。\n\n" + ex.Message, "素材の移動",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Rebuilding refreshes the counts and selects the new folder; if no row matches rel,
            // the root is selected instead.
            Reload(rel);
        }
    }

    /// <summary>移動先候補フォルダ行。ToString にはフォルダ名と直下・配下の枚数を並べて出す</summary>
    public class MaterialFolderItem
    {
        public string Relative = "";   // 素材の基準フォルダから見た相対（空は基準フォルダ）
        public string Display = "";    // 一覧に出す文字
        public int Direct;             // 直下の枚数
        public int All;                // 配下含む枚数
        public override string ToString() { return Display; }
    }

    public static class MaterialFolders
    {
        /// <summary>基準フォルダとその下の全フォルダを、配下の枚数つきで列挙する</summary>
        public static List<MaterialFolderItem> Build(string root)
        {
            var list = new List<MaterialFolderItem>();
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return list;

            var direct = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var all = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // The trailing separator is trimmed so that comparisons and dictionary keys use the
            // same form as Bump and Get.
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);

            try
            {
                // Each PNG adds one to its own folder in direct and one to every folder from there
                // up to the root in all. For example, one PNG in the root and two in A\B give
                // direct root=1, A\B=2 and all A\B=2, A=2, root=3.
                foreach (var f in PngFiles(rootFull, true))
                {
                    if (MaterialTrash.IsPathInTrash(f)) continue;
                    string dir = Path.GetDirectoryName(f);
                    Bump(direct, dir);
                    string d = dir;
                    while (d != null)
                    {
                        Bump(all, d);
                        // Stops after counting the root, so folders above the root are never
                        // counted.
                        if (string.Equals(d.TrimEnd(Path.DirectorySeparatorChar), rootFull,
                                          StringComparison.OrdinalIgnoreCase)) break;
                        d = ParentOrNull(d, rootFull);
                    }
                }

                list.Add(Make("(基準)", "", rootFull, direct, all));
                // Skip(1) drops the root, which ReadableFolders always lists first; the remaining
                // folders are ordered by full path, ignoring case.
                foreach (var dir in ReadableFolders(rootFull, true).Skip(1)
                                              .Where(d => !MaterialTrash.IsPathInTrash(d))
                                              .OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    string rel = dir.Substring(rootFull.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    // Depth is the number of separators in the relative path, and each level adds
                    // one full-width space of indent; for example, "A\B" has depth 1.
                    int depth = rel.Count(c => c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar);
                    list.Add(Make(new string('　', depth) + Path.GetFileName(dir), rel, dir, direct, all));
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            return list;
        }

        private static MaterialFolderItem Make(string label, string rel, string fullPath,
                                               Dictionary<string, int> direct, Dictionary<string, int> all)
        {
            // Display shows only the direct count when it equals the total, so the earlier example
            // shows "B   2" but "A   0（配下含め 2）".
            int d = Get(direct, fullPath), a = Get(all, fullPath);
            return new MaterialFolderItem
            {
                Relative = rel,
                Direct = d,
                All = a,
                Display = a == d ? string.Format("{0}   {1}", label, d)
                                 : string.Format("{0}   {1}（配下含め {2}）", label, d, a)
            };
        }

        private static void Bump(Dictionary<string, int> map, string key)
        {
            key = key.TrimEnd(Path.DirectorySeparatorChar);
            // A missing key leaves v at 0, so the first bump stores 1.
            int v; map.TryGetValue(key, out v); map[key] = v + 1;
        }

        private static int Get(Dictionary<string, int> map, string key)
        {
            // Folders without PNGs have no entry and read as 0.
            int v; map.TryGetValue(key.TrimEnd(Path.DirectorySeparatorChar), out v); return v;
        }

        /// <summary>dir とその下のフォルダ（sub のときだけ）。読めないフォルダの中は飛ばす。</summary>
        private static List<string> ReadableFolders(string dir, bool sub)
        {
            var list = new List<string> { dir };
            if (!sub) return list;
            // Depth-first, with each folder listed before its children; a folder whose subfolders
            // cannot be listed still appears, but nothing below it does.
            try { foreach (var d in Directory.GetDirectories(dir)) list.AddRange(ReadableFolders(d, true)); }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            return list;
        }

        /// <summary>root（sub のときは配下も）の png。読めないフォルダは飛ばして残りを返す。</summary>
        public static IEnumerable<string> PngFiles(string root, bool sub)
        {
            // Runs lazily as the caller iterates, and a folder whose files cannot be listed is
            // skipped without ending the walk.
            foreach (var d in ReadableFolders(root, sub))
            {
                string[] files;
                try { files = Directory.GetFiles(d, "*.png"); }
                catch (UnauthorizedAccessException) { continue; }
                catch (IOException) { continue; }
                foreach (var f in files) yield return f;
            }
        }

        private static string ParentOrNull(string dir, string rootFull)
        {
            // Returns null at the root or where there is no parent, which ends the upward walk in
            // Build.
            if (string.Equals(dir.TrimEnd(Path.DirectorySeparatorChar), rootFull,
                              StringComparison.OrdinalIgnoreCase)) return null;
            string p = Path.GetDirectoryName(dir);
            return string.IsNullOrEmpty(p) ? null : p;
        }
    }
}
