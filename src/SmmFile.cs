/*
 * Keeps speech bubble data in an XML file next to each image, with the same base name and the .smm
 * extension. Save writes a root smm element with a version attribute, the image's bare file name
 * and the given bubbles element. Load returns only the text of the bubbles element and reports
 * failure as false instead of throwing.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace RallaDor
{
    /// <summary>原稿と組になるセリフ情報ファイル（原稿名と同じ名前・.smm）。
    /// 原稿を開くと同じ場所にあるか探し、あればセリフをそこから復元する。</summary>
    public static class SmmFile
    {
        public const string Extension = ".smm";

        private const int Version = 1;

        public static string PathFor(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath)) return null;
            // For example, "dir/p01.png" maps to "dir/p01.smm".
            return Path.Combine(Path.GetDirectoryName(imagePath),
                                Path.GetFileNameWithoutExtension(imagePath) + Extension);
        }

        public static void Save(string path, string imagePath, string bubblesXml)
        {
            string img = string.IsNullOrEmpty(imagePath) ? "" : Path.GetFileName(imagePath);
            var doc = new XDocument(
                new XElement("smm",
                    new XAttribute("version", Version),
                    new XElement("image", img),
                    XElement.Parse(bubblesXml)));

            // 一時ファイルに書いてから置き換える
            string tmp = path + ".tmp";
            doc.Save(tmp);
            // The old file is deleted before the move, so a failed Move leaves only the .tmp copy.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        public static bool Load(string path, out string imagePath, out string bubblesXml)
        {
            imagePath = null;
            bubblesXml = null;
            try
            {
                var root = XDocument.Load(path).Root;
                if (root == null) return false;
                // A missing image element reads as "".
                imagePath = (string)root.Element("image") ?? "";
                var bubbles = root.Element("bubbles");
                if (bubbles == null) return false;
                bubblesXml = bubbles.ToString(SaveOptions.DisableFormatting);
                return true;
            }
            catch
            {
                // Any error, such as a missing file or bad XML, returns false with both outputs
                // left null.
                return false;
            }
        }

        public static bool IsSmm(string path)
        {
            // The extension check ignores case, so ".SMM" also counts.
            return !string.IsNullOrEmpty(path) &&
                   string.Equals(Path.GetExtension(path), Extension, StringComparison.OrdinalIgnoreCase);
        }
    }
}
