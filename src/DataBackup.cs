/*
 * Copies the saved settings, template store, word store and, when a material folder is set, its
 * tag file into a new timestamped folder under the backup folder beside the executable.
 * SourcePaths yields the candidate paths lazily, and Run creates the destination, copies each file
 * that exists, and reports either the folder or an error message through its out parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace RallaDor
{
    /// <summary>保存済みのデータを別の場所へ写しておく退避。
    /// 置く場所は本体のフォルダの中の backup フォルダの下の、日時の名前のフォルダ。</summary>
    public static class DataBackup
    {
        /// <summary>退避の置き場となる、本体のフォルダの直下のフォルダ名。</summary>
        public const string FolderName = "backup";

        private static IEnumerable<string> SourcePaths()
        {
            // The body runs only as Run enumerates it, so these paths reflect the settings at copy
            // time.
            yield return AppSettings.SettingsPath;
            yield return TemplateStore.StorePath;
            yield return WordStore.StorePath;

            // The tag file is listed only when a material folder is set.
            string matFolder = AppSettings.MaterialFolder;
            if (!string.IsNullOrEmpty(matFolder))
                yield return Path.Combine(matFolder, MaterialTagStore.FileName);
        }

        /// <summary>今のデータを backup フォルダへ退避する。成功したらその置き場を、
        /// 失敗したら理由を返す。</summary>
        public static bool Run(out string destFolder, out string error)
        {
            destFolder = null;
            error = null;
            try
            {
                string parent = Path.Combine(Application.StartupPath, FolderName);
                string stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
                string dest = Path.Combine(parent, stamp);
                // If that name is taken within the same second, stamp_2, stamp_3 and so on are
                // tried until one is free.
                for (int n = 2; Directory.Exists(dest); n++)
                    dest = Path.Combine(parent, stamp + "_" + n);
                Directory.CreateDirectory(dest);

                int copied = 0;
                foreach (string src in SourcePaths())
                {
                    if (!File.Exists(src)) continue;
                    File.Copy(src, Path.Combine(dest, Path.GetFileName(src)), false);
                    copied++;
                }
                if (copied == 0)
                {
                    // Removes the empty folder; a failed delete is ignored so the message below
                    // still gives the real reason.
                    try { Directory.Delete(dest); } catch (Exception) { }
                    error = "退避できるファイルが1つも見つかりませんでした。";
                    return false;
                }
                destFolder = dest;
                return true;
            }
            catch (Exception ex)
            {
                // Any failure to create the folder or copy a file is returned as its message, not
                // thrown.
                error = ex.Message;
                return false;
            }
        }
    }
}
