/*
 * Keeps a ledger of page images that have been opened, keyed by a hash of each file's contents and
 * holding the time each was last opened. Load reads the XML ledger from the material root into a
 * case-insensitive dictionary. MarkVisited records a hash and sets a dirty flag, and Save writes
 * the ledger back only while that flag is set. ComputeHash produces the key that IsVisited,
 * VisitedAt and MarkVisited expect, and changes live only in memory until Save runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace RallaDor
{
    /// <summary>
    /// 「開いたページ」の台帳。ファイルの中身（ハッシュ）を鍵にして開いた日時を記録する。
    /// import_history.xml に保存し、メモリでは大文字小文字を気にしない辞書として持つ。
    /// </summary>
    public class ImportHistoryStore
    {
        public const string FileName = "import_history.xml";

        /// <summary>
        /// Ignoring case lets an uppercase hash read from the file match the lowercase keys
        /// ComputeHash returns.
        /// </summary>
        private readonly Dictionary<string, DateTime> _entries = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private string _root = "";
        /// <summary>
        /// Set by MarkVisited and cleared only after a successful write, so Save does nothing while
        /// it is false.
        /// </summary>
        private bool _dirty;

        /// <summary>台帳を置いている素材ルート。</summary>
        public string Root { get { return _root; } }

        public static ImportHistoryStore Load(string root)
        {
            var s = new ImportHistoryStore();
            s._root = root ?? "";
            // With no root the store works only in memory; Save also returns early on an empty
            // root, so marks are never written.
            if (string.IsNullOrEmpty(s._root)) return s;
            string file = Path.Combine(s._root, FileName);
            if (!File.Exists(file)) return s;
            try
            {
                XElement docRoot = XDocument.Load(file).Root;
                if (docRoot == null) return s;
                foreach (XElement page in docRoot.Elements("page"))
                {
                    string hash = (string)page.Attribute("hash");
                    // A missing attribute gives null and the page is skipped; text that is not a
                    // valid date throws and lands in the catch below.
                    DateTime? visited = (DateTime?)page.Attribute("visited");
                    if (string.IsNullOrWhiteSpace(hash) || !visited.HasValue) continue;
                    // A hash that appears twice keeps the time from the later element.
                    s._entries[hash] = visited.Value;
                }
            }
            catch (Exception) { }
            // Any read or parse failure still returns the store, holding whatever entries were
            // read before the failure.
            return s;
        }

        /// <summary>台帳を保存する（変更があったときだけ・書きかけを本物のファイルにしない）。</summary>
        public void Save()
        {
            if (string.IsNullOrEmpty(_root) || !_dirty) return;
            try
            {
                // Times are written as UTC.
                var doc = new XDocument(
                    new XElement("importHistory",
                        _entries.Select(kv =>
                            new XElement("page",
                                new XAttribute("hash", kv.Key),
                                new XAttribute("visited", kv.Value.ToUniversalTime())))));
                string file = Path.Combine(_root, FileName);
                // Writing to a .tmp file and then swapping it in leaves the previous ledger whole
                // if the save stops partway.
                string tmp = file + ".tmp";
                doc.Save(tmp);
                if (File.Exists(file)) File.Replace(tmp, file, null);
                else File.Move(tmp, file);
                // Cleared only once the file is in place; after an exception the flag stays true,
                // so a later Save tries again.
                _dirty = false;
            }
            catch (Exception) { }
        }

        public bool IsVisited(string hash)
        {
            return !string.IsNullOrEmpty(hash) && _entries.ContainsKey(hash);
        }

        /// <summary>開いたことのある時刻（一度も開いていないページは null＝未読）。</summary>
        public DateTime? VisitedAt(string hash)
        {
            DateTime t;
            // A null or empty hash returns null without a lookup, because the dictionary rejects a
            // null key.
            return !string.IsNullOrEmpty(hash) && _entries.TryGetValue(hash, out t) ? (DateTime?)t : null;
        }

        public void MarkVisited(string hash)
        {
            if (string.IsNullOrEmpty(hash)) return;
            // Marking again overwrites the time, so VisitedAt reports the most recent opening.
            _entries[hash] = DateTime.UtcNow;
            _dirty = true;
        }

        /// <summary>ページ画像（ファイル）の中身から作る鍵（SHA-1、40文字の小文字）。</summary>
        public static string ComputeHash(string path)
        {
            using (SHA1 sha1 = SHA1.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                byte[] h = sha1.ComputeHash(fs);
                var sb = new StringBuilder(h.Length * 2);
                // SHA-1 yields 20 bytes and each becomes two lowercase hex digits, giving 40
                // characters.
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
