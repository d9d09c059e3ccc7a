/*
 * Deletes material by moving files into a trash folder under the material root instead of the
 * system recycle bin, then tidies numbered file names. Move picks a free name inside that folder.
 * OfferSequenceCleanup runs after files are removed: it groups the PNGs left in each folder by
 * their name with any trailing _number stripped. When a group is down to a single numbered file it
 * asks the user once for all such files, renames each to the bare name and moves its tags through
 * MaterialTagStore. IsPathInTrash recognizes paths inside a folder with the trash name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace RallaDor
{
    /// <summary>
    /// 素材のゴミ箱。
    /// Windows のごみ箱には送らず、素材ルート\_ゴミ箱 へ移動する。
    /// </summary>
    public static class MaterialTrash
    {
        /// <summary>ゴミ箱にするサブフォルダ名（素材ルート直下）。</summary>
        public const string FolderName = "_ゴミ箱";

        /// <summary>連番っぽい名前（末尾の _数字）を見つける。</summary>
        private static readonly Regex SeqSuffix = new Regex(@"_\d+$", RegexOptions.Compiled);

        /// <summary>
        /// ファイルを「素材ルート\_ゴミ箱」へ移動する。同名があれば _2, _3 … を付けて退避する。
        /// </summary>
        public static void Move(string materialRoot, string filePath)
        {
            // A null root yields the bare folder name, which resolves against the current
            // directory.
            string trash = Path.Combine(materialRoot ?? "", FolderName);
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(trash);
            string name = Path.GetFileName(filePath);
            string dest = Path.Combine(trash, name);
            if (File.Exists(dest))
            {
                string stem = Path.GetFileNameWithoutExtension(name);
                string ext = Path.GetExtension(name);
                // If a.png is taken it tries a_2.png, then a_3.png, and so on. When every name up
                // to a_999.png exists, dest stays at the last one tried and File.Move throws,
                // because it does not overwrite.
                for (int i = 2; i < 1000; i++)
                {
                    dest = Path.Combine(trash, stem + "_" + i + ext);
                    if (!File.Exists(dest)) break;
                }
            }
            // Exceptions from the move go to the caller.
            File.Move(filePath, dest);
        }

        /// <summary>
        /// 素材を削除した直後に呼ぶ。連番付きの画像（素材_3.png など）を消して、
        /// 同じ連番グループが 1 枚だけ残ったら、連番を外して名前を変えるかたずねる。
        /// removedPaths は削除したファイルのフルパス、
        /// tags は名前を変えたら付いている情報も引き継ぐ相手、
        /// createdPaths は今回出力したファイル（名前を変える対象から外す）。
        /// 名前を変えたファイルの数を返す。
        /// </summary>
        public static int OfferSequenceCleanup(IWin32Window owner,
            IEnumerable<string> removedPaths, MaterialTagStore tags,
            IEnumerable<string> createdPaths = null)
        {
            // Keyed on folder plus base name, so a group is examined only once even when several
            // of its members were removed.
            var processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Files written in this run are never renamed, even if one is the last survivor of its
            // group.
            var created = new HashSet<string>(createdPaths ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var plan = new List<KeyValuePair<string, string>>();
            // フォルダごとの PNG 一覧（同じフォルダを何度も読まないため）
            var folderFiles = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            foreach (string removed in removedPaths ?? Enumerable.Empty<string>())
            {
                // まだ残っているファイルは連番の整理をしない
                if (string.IsNullOrEmpty(removed) || File.Exists(removed)) continue;
                string folder = Path.GetDirectoryName(removed) ?? "";
                // Only the final _digits run is removed: 素材_3 becomes 素材, while 素材 stays as it is.
                // A name that is only a suffix, such as _3, becomes empty and is skipped.
                string baseStem = SeqSuffix.Replace(Path.GetFileNameWithoutExtension(removed), "");
                if (baseStem.Length == 0) continue;
                if (!Directory.Exists(folder)) continue;
                string key = Path.Combine(folder, baseStem);
                if (!processed.Add(key)) continue;

                List<string> files;
                if (!folderFiles.TryGetValue(folder, out files))
                {
                    // Only *.png files are considered. The list is read once per folder and
                    // cached, and a folder that cannot be listed counts as empty, so its groups
                    // are skipped.
                    try { files = Directory.EnumerateFiles(folder, "*.png").ToList(); }
                    catch (Exception) { files = new List<string>(); }
                    folderFiles[folder] = files;
                }
                // A file belongs to the group if its name is the base name or the base name plus
                // one _digits suffix. With base 素材, the names 素材 and 素材_2 match, but 素材_a_2 (which
                // strips to 素材_a) and 素材2_1 do not.
                var group = files.Where(f =>
                {
                    string s = Path.GetFileNameWithoutExtension(f);
                    if (string.Equals(s, baseStem, StringComparison.OrdinalIgnoreCase)) return true;
                    return s.Length > baseStem.Length
                        && s.StartsWith(baseStem, StringComparison.OrdinalIgnoreCase)
                        && SeqSuffix.IsMatch(s)
                        && string.Equals(SeqSuffix.Replace(s, ""), baseStem, StringComparison.OrdinalIgnoreCase);
                }).ToList();
                // A group with no remaining files is skipped too.
                if (group.Count != 1) continue;          // まだ 2 枚以上残っている
                string survivor = group[0];
                // 今回出力したものは対象外。残った 1 枚が連番付きなら、連番を外した名前に付け直す。
                if (!created.Contains(survivor)
                    && !string.Equals(Path.GetFileNameWithoutExtension(survivor), baseStem, StringComparison.OrdinalIgnoreCase))
                    plan.Add(new KeyValuePair<string, string>(survivor, Path.Combine(folder, baseStem + Path.GetExtension(survivor))));
            }
            // The user is not asked when there is nothing to rename.
            if (plan.Count == 0) return 0;

            // The dialog lists at most ten renames; with 13 planned it shows ten lines and then
            // …ほか 3件.
            string sample = string.Join("\n", plan.Take(10).Select(kv =>
                "「" + Path.GetFileNameWithoutExtension(kv.Key) + "」→「" + Path.GetFileNameWithoutExtension(kv.Value) + "」"));
            if (plan.Count > 10) sample += "\n…ほか " + (plan.Count - 10) + "件";
            // One question covers every planned rename, and any answer other than Yes renames
            // nothing and returns 0.
            if (MessageBox.Show(owner,
                    "連番の付いた素材が1つだけ残りました。連番を外して名前を変更しますか？\n\n" + sample,
                    "連番の整理", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1)
                != DialogResult.Yes) return 0;

            int done = 0;
            int failed = 0;
            foreach (var kv in plan)
            {
                try
                {
                    if (File.Exists(kv.Value)) { failed++; continue; }   // まれに同名が先にできた場合はあきらめる
                    File.Move(kv.Key, kv.Value);
                    // 名前を変えたファイルに付いている情報は、新しい名前へ引き継ぐ
                    tags?.Move(kv.Key, kv.Value);
                    done++;
                }
                catch (Exception) { failed++; }
            }
            // Saved once after the loop, whether or not any rename worked.
            tags?.Save();
            if (failed > 0)
                MessageBox.Show(owner, failed + "件の名前を変更できませんでした。", "連番の整理",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Counts only successful renames; failures appear only in the warning dialog.
            return done;
        }

        /// <summary>
        /// パスがゴミ箱フォルダの中（またはゴミ箱フォルダそのもの）かどうか。
        /// </summary>
        public static bool IsPathInTrash(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath)) return false;
            // Matches the folder name as a whole path segment at any depth and in either separator
            // style, ignoring case. So C:\m\_ゴミ箱\a.png and C:\m\_ゴミ箱 match, but C:\m\_ゴミ箱x\a.png
            // does not.
            string sep = Path.DirectorySeparatorChar + FolderName + Path.DirectorySeparatorChar;
            string altSep = Path.AltDirectorySeparatorChar + FolderName + Path.AltDirectorySeparatorChar;
            if (fullPath.IndexOf(sep, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (fullPath.IndexOf(altSep, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (fullPath.EndsWith(Path.DirectorySeparatorChar + FolderName, StringComparison.OrdinalIgnoreCase)) return true;
            if (fullPath.EndsWith(Path.AltDirectorySeparatorChar + FolderName, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
