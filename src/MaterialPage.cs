/*
 * Builds file names for page files. It strips characters that a file name may not hold, and it
 * finds a free full path in a folder by adding a numeric suffix when the name is already taken.
 */
using System.IO;
using System.Linq;

namespace RallaDor
{
    /// <summary>素材ページの取り込み・移動で使うファイル名の決め方。</summary>
    public static class MaterialPage
    {
        const string Invalid = "\\/:*?\"<>|";

        /// <summary>空いていれば dir\fileName、ふさがっていれば stem_2.ext, stem_3.ext … のフルパス。</summary>
        public static string UniquePath(string dir, string fileName)
        {
            string path = Path.Combine(dir, fileName);
            string stem = Path.GetFileNameWithoutExtension(fileName), ext = Path.GetExtension(fileName);
            // Both files and folders count as taken. For example, with a.png and a_2.png already
            // present, the loop returns a_3.png.
            for (int n = 2; File.Exists(path) || Directory.Exists(path); n++)
                path = Path.Combine(dir, stem + "_" + n + ext);
            return path;
        }

        /// <summary>ファイル名に使えない文字を除き、前後の空白と末尾の点を落とす。</summary>
        public static string SanitizeFileName(string name)
        {
            // Characters below space, the fixed Invalid set and the platform's invalid file-name
            // characters are all dropped, and null is treated as empty.
            var chars = (name ?? "").Where(c => c >= ' ' && Invalid.IndexOf(c) < 0 && !Path.GetInvalidFileNameChars().Contains(c));
            return new string(chars.ToArray()).Trim().TrimEnd('.', ' ');
        }
    }
}
