/*
 * Keeps tags, a declared tag order and last-used times for material files under one root folder,
 * and saves them as an XML file in that root. Load builds a store from the file. The query and
 * edit methods take absolute paths and turn them into root-relative keys through ToRelative, so
 * files outside the root are ignored. Edits set a dirty flag that Save checks before rewriting the
 * file. Relink, Prune and CountMissing compare the stored keys with files on disk to reattach,
 * drop or count entries whose file is gone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace RallaDor
{
    // ----- 素材タグ＋お気に入り＋最近使ったもの（XML 永続化） -----
    public class MaterialTagStore
    {
        public const string FileName = "materials.xml";
        // お気に入りを表すタグ
        public const string Favorite = "★";
        /// <summary>
        /// Written as the version attribute of the root element; Load does not read it back.
        /// </summary>
        private const int Version = 1;

        // 素材ルートからの相対パス → タグ（大文字小文字は無視して比較）
        private readonly Dictionary<string, HashSet<string>> _tags = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // 宣言済みタグの並び順
        private readonly List<string> _declared = new List<string>();
        // 素材相対パス → 最終使用UTC
        private readonly Dictionary<string, DateTime> _used = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set by each change that should reach disk; Save does nothing while it is false.
        /// </summary>
        private bool _dirty;
        private string _root = "";

        public string Root { get { return _root; } }

        /// <summary>
        /// A null or empty root, a missing file or unreadable XML all yield a store without that
        /// file's data. Because the catch surrounds the whole parse, a file that fails midway keeps
        /// the entries read before the failure. Declare marks the store dirty, so loading any tag
        /// leaves it dirty and the next Save rewrites the file.
        /// </summary>
        public static MaterialTagStore Load(string root)
        {
            MaterialTagStore r = new MaterialTagStore(); r._root = root ?? "";
            if (string.IsNullOrEmpty(r._root)) return r;
            string path = Path.Combine(r._root, FileName);
            if (!File.Exists(path)) return r;
            try
            {
                var doc = XDocument.Load(path);
                var docRoot = doc.Root;
                var decl = docRoot.Element("tags");
                if (decl != null)
                    foreach (var v in decl.Elements("t").Select(t => t.Value).Where(v => !string.IsNullOrWhiteSpace(v)))
                        r.Declare(v);
                // Each m element is one material. Its tags become its set only if there are any,
                // and each tag is also declared, so tags found only on materials still appear in
                // the order list.
                foreach (var m in docRoot.Elements("m"))
                {
                    string p = (string)m.Attribute("path");
                    if (string.IsNullOrEmpty(p)) continue;
                    var tags = new HashSet<string>(m.Elements("t").Select(t => t.Value).Where(v => !string.IsNullOrWhiteSpace(v)),
                        StringComparer.OrdinalIgnoreCase);
                    string key = Normalize(p);
                    if (tags.Count > 0) r._tags[key] = tags;
                    foreach (string tg in tags) r.Declare(tg);
                    // A missing used attribute gives null through the nullable cast, so that
                    // material simply has no last-used time.
                    DateTime? u = (DateTime?)m.Attribute("used");
                    if (u.HasValue) r._used[key] = u.Value;
                }
            }
            catch (Exception) { /* 壊れていたら空で続行 */ }
            return r;
        }

        public void Save()
        {
            // Nothing is written when unchanged, when no root is set, or when the root folder is
            // absent.
            if (!_dirty || string.IsNullOrEmpty(_root) || !Directory.Exists(_root)) return;
            try
            {
                // Entries are the materials with at least one tag plus those with a use time, each
                // path once, sorted case-insensitively so the file order is stable.
                var doc = new XDocument(new XElement("materials",
                    new XAttribute("version", Version),
                    // 宣言済みタグ（表示順）。空タグでも残る
                    new XElement("tags", _declared.Select(t => new XElement("t", t))),
                    _tags.Keys.Where(k => _tags[k].Count > 0).Concat(_used.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
                        .Select(k => MakeEntry(k))));
                doc.Save(Path.Combine(_root, FileName));
                // Reached only when the write succeeded; a failure skips this line, leaving the
                // store dirty so a later Save tries again.
                _dirty = false;
            }
            catch (Exception) { /* 保存失敗は致命的でないので無視 */ }
        }

        private XElement MakeEntry(string key)
        {
            var e = new XElement("m", new XAttribute("path", key));
            // Times are written in UTC, and tags are sorted so the same set always serialises the
            // same way.
            if (_used.TryGetValue(key, out DateTime u)) e.Add(new XAttribute("used", u.ToUniversalTime()));
            if (_tags.TryGetValue(key, out var ts))
                e.Add(ts.OrderBy(t => t, StringComparer.OrdinalIgnoreCase).Select(t => new XElement("t", t)));
            return e;
        }

        private static string Normalize(string rel)
        {
            // Turns forward slashes into the platform separator and drops leading separators, so
            // on Windows "a/b.png" and "\a\b.png" both become "a\b.png".
            return rel.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
        }

        /// <summary>絶対パスをルートからの相対キーに。ルート外なら null（その素材は触らない）。</summary>
        public string ToRelative(string fullPath)
        {
            if (string.IsNullOrEmpty(_root) || string.IsNullOrEmpty(fullPath)) return null;
            string root = Path.GetFullPath(_root).TrimEnd(Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(fullPath);
            // With root "C:\mat\" trimmed to "C:\mat", the path "C:\mat\x\y.png" passes and yields
            // "x\y.png". "C:\material\a.png" and the root itself fail, because the prefix includes
            // the trailing separator.
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
            return Normalize(full.Substring(root.Length));
        }

        public IEnumerable<string> TagsOf(string fullPath)
        {
            string rel = ToRelative(fullPath);
            // Tags come back sorted case-insensitively; unknown or outside paths give an empty
            // sequence.
            if (rel != null && _tags.TryGetValue(rel, out var ts)) return ts.OrderBy(t => t, StringComparer.OrdinalIgnoreCase);
            return Enumerable.Empty<string>();
        }

        public bool Has(string fullPath, string tag)
        {
            string rel = ToRelative(fullPath);
            // The tag match is case-insensitive through the set's comparer.
            return rel != null && _tags.TryGetValue(rel, out var ts) && ts.Contains(tag);
        }

        public bool IsFavorite(string fullPath) { return Has(fullPath, Favorite); }

        public DateTime LastUsed(string fullPath)
        {
            string rel = ToRelative(fullPath);
            // DateTime.MinValue means never used, so such materials sort as the oldest.
            return rel != null && _used.TryGetValue(rel, out DateTime u) ? u : DateTime.MinValue;
        }

        /// <summary>最近使ったものへ記録する。</summary>
        public void MarkUsed(string fullPath)
        {
            string rel = ToRelative(fullPath);
            if (rel == null) return;
            // Stored in UTC, matching what Save writes.
            _used[rel] = DateTime.UtcNow;
            _dirty = true;
        }

        /// <summary>タグの絞り込み用：タグ名と使われ方数（星付き優先、残りは名前順）。未使用の登録済みタグも 0 で出す</summary>
        public List<KeyValuePair<string, int>> AllTags()
        {
            var count = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Every declared tag starts at zero so unused ones still appear. Tags found on
            // materials but not declared are counted too. Each count is the number of materials
            // carrying that tag.
            foreach (string d in _declared) count[d] = 0;
            foreach (var ts in _tags.Values)
                foreach (string t in ts)
                {
                    count.TryGetValue(t, out int c);
                    count[t] = c + 1;
                }
            // OrderByDescending on the favorite test puts the favorite tag first, since true sorts
            // after false; the rest follow by name.
            return count.OrderByDescending(kv => kv.Key == Favorite).ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>フォルダー指定での絞り込み用の集計。folderRel は素材ルートからの相対パス（/ 区切りではなく System.ioの区切り）、
        /// 空ならルート直下。includeSub が true ならサブフォルダー以下を含む、false ならそのフォルダーだけ。</summary>
        public List<KeyValuePair<string, int>> AllTagsIn(string folderRel, bool includeSub)
        {
            // Separators of either kind are trimmed from both ends, so "a\" and "\a" select the
            // same folder as "a".
            folderRel = (folderRel ?? "").Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var count = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string d in _declared) count[d] = 0;
            foreach (var kv in _tags)
            {
                string rel = kv.Key;
                // Only materials in scope add to the counts; declared tags with no material in
                // scope still show 0.
                if (!InFolderScope(rel, folderRel, includeSub)) continue;
                foreach (string t in kv.Value)
                {
                    count.TryGetValue(t, out int c);
                    count[t] = c + 1;
                }
            }
            return count.OrderByDescending(kv => kv.Key == Favorite).ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static bool InFolderScope(string relPath, string folderRel, bool includeSub)
        {
            // For "a\b\c.png" the folder is "a\b". It matches folderRel "a\b" either way, and "a"
            // only when includeSub is true. An empty folderRel means the root: with includeSub
            // every material is in scope, otherwise only those with no folder part.
            string dir = Path.GetDirectoryName(relPath) ?? "";
            dir = dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.IsNullOrEmpty(folderRel)) return includeSub || string.IsNullOrEmpty(dir);
            if (string.Equals(dir, folderRel, StringComparison.OrdinalIgnoreCase)) return true;
            return includeSub && dir.StartsWith(folderRel + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>タグ管理ダイアログでの並び順（宣言順）。表示順はファイルにも保存される。</summary>
        public IReadOnlyList<string> DeclaredOrder { get { return _declared; } }

        public void Reorder(IEnumerable<string> order)
        {
            // Builds the new order from the given names that are declared, skipping repeats.
            // Declared tags the caller left out are then appended in their old order, and
            // undeclared names are dropped. Names taken from order keep the casing the caller
            // passed.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<string>();
            foreach (string t in order)
                if (_declared.Any(x => string.Equals(x, t, StringComparison.OrdinalIgnoreCase)) && seen.Add(t)) list.Add(t);
            foreach (string t in _declared)  // 取りこぼし（並び替え対象外）は末尾に
                if (seen.Add(t)) list.Add(t);
            _declared.Clear();
            _declared.AddRange(list);
            _dirty = true;
        }

        public bool Declare(string tag)
        {
            // Blank names are refused. The tag is trimmed and compared case-insensitively, and
            // true means it was newly appended to the order.
            if (string.IsNullOrWhiteSpace(tag)) return false;
            tag = tag.Trim();
            if (_declared.Any(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase))) return false;
            _declared.Add(tag);
            _dirty = true;
            return true;
        }

        public void Add(string fullPath, string tag)
        {
            string rel = ToRelative(fullPath);
            if (rel == null || string.IsNullOrWhiteSpace(tag)) return;
            // Creates the material's set on its first tag. The tag is stored trimmed and then
            // declared, so it enters the order list.
            if (!_tags.TryGetValue(rel, out var ts)) _tags[rel] = ts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (ts.Add(tag.Trim())) _dirty = true;
            Declare(tag);
        }

        public void Remove(string fullPath, string tag)
        {
            string rel = ToRelative(fullPath);
            if (rel == null || !_tags.TryGetValue(rel, out var ts)) return;
            // The tag is matched untrimmed but case-insensitively. An emptied set is removed so
            // the material leaves the map, while the tag stays declared.
            if (ts.Remove(tag)) _dirty = true;
            if (ts.Count == 0) _tags.Remove(rel);
        }

        public void Toggle(string fullPath, string tag)
        {
            if (Has(fullPath, tag)) Remove(fullPath, tag); else Add(fullPath, tag);
        }

        /// <summary>タグ名を変える（無ければ新規作成）。</summary>
        public void Rename(string from, string to)
        {
            // The equality test is ordinal, so a case-only rename such as "cat" to "Cat" still
            // runs: each set swaps the tag and the declared entry is replaced in place.
            if (string.IsNullOrWhiteSpace(to) || string.Equals(from, to, StringComparison.Ordinal)) return;
            to = to.Trim();
            foreach (var ts in _tags.Values)
                if (ts.Remove(from)) { ts.Add(to); _dirty = true; }
            int di = _declared.FindIndex(t => string.Equals(t, from, StringComparison.OrdinalIgnoreCase));
            if (di >= 0)
            {
                _declared.RemoveAt(di); _dirty = true;
                // The new name takes the old one's place in the order, unless it is declared already.
                if (!_declared.Any(t => string.Equals(t, to, StringComparison.OrdinalIgnoreCase))) _declared.Insert(di, to);
            }
            // When from was not declared, this declares the new name, which is how renaming an
            // unknown tag creates one; otherwise it returns false with no effect.
            Declare(to);
        }

        /// <summary>タグを削除（全素材から外し、登録も消す）。</summary>
        public void Delete(string tag)
        {
            int di = _declared.FindIndex(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));
            if (di >= 0) { _declared.RemoveAt(di); _dirty = true; }
            // Keys are copied with ToList because removing from the dictionary while enumerating
            // it would throw; emptied sets are dropped.
            foreach (string rel in _tags.Keys.ToList())
            {
                var ts = _tags[rel];
                if (ts.Remove(tag)) _dirty = true;
                if (ts.Count == 0) _tags.Remove(rel);
            }
        }

        /// <summary>素材ファイルを移動した時の追随。どちらかがルート外なら何もしない。</summary>
        public void Move(string fromFullPath, string toFullPath)
        {
            string from = ToRelative(fromFullPath), to = ToRelative(toFullPath);
            if (from == null || to == null) return;
            // Destination entries are overwritten rather than merged, unlike CopyMeta; a source
            // with no metadata changes nothing.
            if (_tags.TryGetValue(from, out var ts)) { _tags.Remove(from); _tags[to] = ts; _dirty = true; }
            if (_used.TryGetValue(from, out DateTime u)) { _used.Remove(from); _used[to] = u; _dirty = true; }
        }

        /// <summary>コピーした時の追随：コピー元のタグ・最終使用もコピー先に引き継ぐ。</summary>
        public void CopyMeta(string fromFullPath, string toFullPath)
        {
            string from = ToRelative(fromFullPath), to = ToRelative(toFullPath);
            // Copying onto the same path is skipped. Tags are merged into any the destination
            // already has, while the source's last-used time replaces the destination's.
            if (from == null || to == null || string.Equals(from, to, StringComparison.OrdinalIgnoreCase)) return;
            if (_tags.TryGetValue(from, out var ts) && ts.Count > 0)
            {
                if (!_tags.TryGetValue(to, out var cur)) _tags[to] = cur = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                cur.UnionWith(ts);
                _dirty = true;
            }
            if (_used.TryGetValue(from, out DateTime u)) { _used[to] = u; _dirty = true; }
        }

        /// <summary>メタに載るが実ファイルが消えている素材を、ルート配下の png から探して一意に見つかったら付け替える。
        /// ファイル名が同じで見つかったものが複数なら触らない。付け替え数を返す。</summary>
        public int Relink()
        {
            if (string.IsNullOrEmpty(_root) || !Directory.Exists(_root)) return 0;
            // A key counts as missing when no file exists at root plus key, whichever map it comes
            // from.
            var missing = _tags.Keys.Concat(_used.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(k => !File.Exists(Path.Combine(_root, k))).ToList();
            if (missing.Count == 0) return 0;
            var byName = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase); // ファイル名 → 相対パス候補
            try
            {
                // Indexes every png under the root by file name; an enumeration error ends the
                // relink before any entry is changed.
                foreach (string f in Directory.EnumerateFiles(_root, "*.png", SearchOption.AllDirectories))
                {
                    string name = Path.GetFileName(f);
                    if (!byName.TryGetValue(name, out var l)) byName[name] = l = new List<string>();
                    l.Add(Normalize(f.Substring(Path.GetFullPath(_root).TrimEnd(Path.DirectorySeparatorChar).Length)));
                }
            }
            catch (Exception) { return 0; }
            int n = 0;
            foreach (string old in missing)
            {
                // An entry moves only when exactly one png of the same name exists. With
                // "old\cat.png" gone and only "new\cat.png" present it moves there, but two
                // cat.png files leave it alone. Non-png entries never match.
                if (!byName.TryGetValue(Path.GetFileName(old), out var cands) || cands.Count != 1) continue;
                string to = cands[0];
                if (_tags.TryGetValue(old, out var ts))
                {
                    _tags.Remove(old);
                    // Tags merge into any the target already holds, and the later of the two use
                    // times is kept.
                    if (_tags.TryGetValue(to, out var cur)) cur.UnionWith(ts); else _tags[to] = ts;
                }
                if (_used.TryGetValue(old, out DateTime u))
                {
                    _used.Remove(old);
                    if (!_used.TryGetValue(to, out DateTime v) || v < u) _used[to] = u;
                }
                _dirty = true;
                n++;
            }
            return n;
        }

        /// <summary>実ファイルが消えているエントリ（タグ・最終使用の両方）を捨てる。件数を返す。</summary>
        public int Prune()
        {
            // A missing root folder (an unplugged drive, say) removes nothing, as in Relink.
            if (string.IsNullOrEmpty(_root) || !Directory.Exists(_root)) return 0;
            // Each missing key is counted once, even if it is in both maps, and that count is
            // returned.
            var gone = _tags.Keys.Concat(_used.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(k => !File.Exists(Path.Combine(_root, k))).ToList();
            foreach (string k in gone)
            {
                if (_tags.Remove(k)) _dirty = true;
                if (_used.Remove(k)) _dirty = true;
            }
            return gone.Count;
        }

        /// <summary>実ファイルが消えているエントリ数。</summary>
        public int CountMissing()
        {
            // Applies the same missing-file test as Prune without changing anything.
            if (string.IsNullOrEmpty(_root) || !Directory.Exists(_root)) return 0;
            return _tags.Keys.Concat(_used.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
                .Count(k => !File.Exists(Path.Combine(_root, k)));
        }

        public void ResetAll()
        {
            // Clears tags and use times but keeps the declared tag list, so the tag order
            // survives.
            _tags.Clear(); _used.Clear(); _dirty = true;
        }
    }
}
