/*
 * Keeps an in-memory store of words, each with a category, tags and a last-used time. It also
 * holds the declared tag and category lists, the current word-end and sentence-end insertion
 * lists, and named presets of those two lists, and persists all of it to one XML file next to the
 * executable. Load clears every collection and then fills them from the file, or from the embedded
 * sample when the file is absent. The mutating methods change only memory, and nothing reaches
 * disk until Save runs. Tag, category and preset names are compared ignoring case, while word
 * texts are matched exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace RallaDor
{
    /// <summary>
    /// 単語タブのDB。単語・カテゴリ・タグと、語末/文末の付加設定およびそのプリセットを保持する。
    /// words.xml は実行ファイル(EXE)と同じディレクトリに保存する。
    /// ファイルが無いときは同梱のサンプル(SampleWordsXml)を読み込む。
    /// </summary>
    public static class WordStore
    {
        /// <summary>
        /// Resolved once, when the class is first touched, from the directory of the running
        /// executable.
        /// </summary>
        public static readonly string StorePath = Path.Combine(System.Windows.Forms.Application.StartupPath, "words.xml");

        /// <summary>
        /// Keys use ordinal comparison, so "Apple" and "apple" are stored as two separate words.
        /// </summary>
        private static Dictionary<string, Word> _words = new Dictionary<string, Word>(StringComparer.Ordinal);
        /// <summary>
        /// Kept in declaration order, which is also the saved order; DeclareTag keeps entries
        /// unique ignoring case, and the first casing seen wins.
        /// </summary>
        private static List<string> _declaredTags = new List<string>();
        private static List<string> _declaredCategories = new List<string>();
        /// <summary>
        /// The setter is private because ApplyEndInsertPreset swaps in a new list instance, so a
        /// caller that cached the old reference would keep seeing stale items.
        /// </summary>
        public static List<EndInsertItem> WordEndInsertItems { get; private set; } = new List<EndInsertItem>();
        public static List<EndInsertItem> SentenceEndInsertItems { get; private set; } = new List<EndInsertItem>();
        private static List<EndInsertPreset> _endInsertPresets = new List<EndInsertPreset>();
        /// <summary>プリセットを保存した順(並び替え不可)。</summary>
        public static IReadOnlyList<EndInsertPreset> EndInsertPresets => _endInsertPresets;
        /// <summary>
        /// Returns a fresh copy on each access, so callers can iterate it while adding or removing
        /// words.
        /// </summary>
        public static IReadOnlyList<Word> Words => _words.Values.ToList();

        public static void Load()
        {
            // Everything is reset before reading, so reloading discards unsaved changes; if
            // reading throws partway through, whatever was read before the failure stays in
            // memory.
            _words = new Dictionary<string, Word>(StringComparer.Ordinal);
            _declaredTags = new List<string>();
            _declaredCategories = new List<string>();
            WordEndInsertItems = new List<EndInsertItem>();
            SentenceEndInsertItems = new List<EndInsertItem>();
            _endInsertPresets = new List<EndInsertPreset>();
            try
            {
                if (!File.Exists(StorePath))
                {
                    SeedSamples();
                    return;
                }
                // Malformed XML, or an unreadable attribute value in ReadEndInsertItem, throws
                // here and lands in the catch below, which runs the backup.
                ReadFrom(XDocument.Load(StorePath).Root);
            }
            // 読めなかったファイルは、次の保存で上書きされる前に backup フォルダへ退避しておく
            catch (Exception) { DataBackup.Run(out _, out _); }
        }

        /// <summary>
        /// Appends to the current collections without clearing them, so it relies on Load having
        /// reset them first; a null root leaves everything unchanged.
        /// </summary>
        private static void ReadFrom(XElement? root)
        {
            if (root == null) return;
            var wordEndInsertEl = root.Element("wordEndInsert");
            if (wordEndInsertEl != null)
                foreach (var el in wordEndInsertEl.Elements("item"))
                    WordEndInsertItems.Add(ReadEndInsertItem(el));
            var sentenceEndInsertEl = root.Element("sentenceEndInsert");
            if (sentenceEndInsertEl != null)
                foreach (var el in sentenceEndInsertEl.Elements("item"))
                    SentenceEndInsertItems.Add(ReadEndInsertItem(el));
            var presetsEl = root.Element("endInsertPresets");
            if (presetsEl != null)
                foreach (var pEl in presetsEl.Elements("preset"))
                {
                    string? pName = (string?)pEl.Attribute("name");
                    // Unnamed presets are skipped, and presets sharing a name are all kept, in
                    // which case FindEndInsertPreset returns the first one.
                    if (string.IsNullOrWhiteSpace(pName)) continue;
                    var pre = new EndInsertPreset { Name = pName };
                    var wordItemsEl = pEl.Element("wordItems");
                    if (wordItemsEl != null)
                        foreach (var el in wordItemsEl.Elements("item")) pre.WordItems.Add(ReadEndInsertItem(el));
                    var sentenceItemsEl = pEl.Element("sentenceItems");
                    if (sentenceItemsEl != null)
                        foreach (var el in sentenceItemsEl.Elements("item")) pre.SentenceItems.Add(ReadEndInsertItem(el));
                    _endInsertPresets.Add(pre);
                }
            // Explicit categories and tags are declared before the words are read, so the file's
            // declared order comes first and names found only on words are appended after it.
            var catsEl = root.Element("categories");
            if (catsEl != null)
                foreach (var v in catsEl.Elements("c").Select(c => c.Value).Where(v => !string.IsNullOrWhiteSpace(v)))
                    DeclareCategory(v);
            var tagsEl = root.Element("tags");
            if (tagsEl != null)
                foreach (var v in tagsEl.Elements("t").Select(t => t.Value).Where(v => !string.IsNullOrWhiteSpace(v)))
                    DeclareTag(v);
            foreach (var el in root.Elements("w"))
            {
                var text = (string?)el.Attribute("text");
                // Entries without text are dropped, and a later entry with the same text replaces
                // an earlier one.
                if (string.IsNullOrEmpty(text)) continue;
                // The category attribute is kept as written, without trimming; only the copy
                // passed to DeclareCategory is trimmed.
                var w = new Word { Text = text, Category = (string?)el.Attribute("category") ?? "" };
                // A date that cannot be read is left out; the word itself still loads.
                if (DateTime.TryParse((string?)el.Attribute("used"), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind, out DateTime used)) w.Used = used;
                foreach (var v in el.Elements("t").Select(t => t.Value).Where(v => !string.IsNullOrWhiteSpace(v)))
                {
                    // The tag value is added to the word untrimmed, while DeclareTag trims its own
                    // copy before declaring it.
                    w.Tags.Add(v);
                    DeclareTag(v);
                }
                // A word may carry UncategorizedName as its category; DeclareCategory refuses to
                // declare it, but the word keeps the value.
                if (!string.IsNullOrEmpty(w.Category)) DeclareCategory(w.Category);
                _words[text] = w;
            }
        }

        /// <summary>
        /// Written to the root as the version attribute; ReadFrom does not check it.
        /// </summary>
        private const int Version = 1;
        /// <summary>
        /// A reserved name that DeclareCategory never accepts, so no real category can clash with
        /// the uncategorized bucket.
        /// </summary>
        public const string UncategorizedName = "_未設定";

        /// <summary>
        /// Holds insertion settings and one preset but no &lt;w&gt; elements.
        /// </summary>
        private const string SampleWordsXml = @"<?xml version=""1.0"" encoding=""utf-8""?>
<words version=""1"">
  <categories />
  <tags />
  <wordEndInsert>
    <item text=""♥"" chance=""67"" enabled=""true"" />
  </wordEndInsert>
  <sentenceEndInsert>
    <item text=""！"" chance=""50"" enabled=""true"" />
    <item text=""♥"" chance=""31"" enabled=""true"" />
  </sentenceEndInsert>
  <endInsertPresets>
    <preset name=""♥！"">
      <wordItems>
        <item text=""♥"" chance=""67"" enabled=""true"" />
      </wordItems>
      <sentenceItems>
        <item text=""！"" chance=""50"" enabled=""true"" />
        <item text=""♥"" chance=""31"" enabled=""true"" />
      </sentenceItems>
    </preset>
  </endInsertPresets>
</words>";

        private static void SeedSamples()
        {
            try
            {
                ReadFrom(XDocument.Parse(SampleWordsXml).Root);
                // The sample contains no words, so this count stays zero and nothing is written,
                // which means the sample is parsed again on each start until something else saves.
                if (_words.Count > 0) Save();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A missing attribute falls back to an empty text, a chance of 50 and enabled true; a
        /// present but non-numeric chance, or a non-boolean enabled, makes the cast throw, and that
        /// throw fails the whole Load.
        /// </summary>
        private static EndInsertItem ReadEndInsertItem(XElement el) => new EndInsertItem
        {
            Text = (string?)el.Attribute("text") ?? "",
            Chance = (int?)el.Attribute("chance") ?? 50,
            Enabled = (bool?)el.Attribute("enabled") ?? true,
        };

        /// <summary>
        /// Produces the same element shape that ReadEndInsertItem reads back, with the bool written
        /// as lowercase "true" or "false".
        /// </summary>
        private static XElement MakeEndInsertItemEl(EndInsertItem item) =>
            new XElement("item",
                new XAttribute("text", item.Text ?? ""),
                new XAttribute("chance", item.Chance),
                new XAttribute("enabled", item.Enabled));

        /// <summary>
        /// Writes the whole document to a sibling .tmp file first and then swaps it in, so a
        /// failure during writing leaves the previous words.xml untouched.
        /// </summary>
        public static void Save()
        {
            string tmp = StorePath + ".tmp";
            try
            {
                var doc = new XDocument(new XElement("words",
                    new XAttribute("version", Version),
                    new XElement("categories", _declaredCategories.Select(c => new XElement("c", c))),
                    new XElement("tags", _declaredTags.Select(t => new XElement("t", t))),
                    new XElement("wordEndInsert", WordEndInsertItems.Select(MakeEndInsertItemEl)),
                    new XElement("sentenceEndInsert", SentenceEndInsertItems.Select(MakeEndInsertItemEl)),
                    new XElement("endInsertPresets", _endInsertPresets.Select(p =>
                        new XElement("preset", new XAttribute("name", p.Name ?? ""),
                            new XElement("wordItems", p.WordItems.Select(MakeEndInsertItemEl)),
                            new XElement("sentenceItems", p.SentenceItems.Select(MakeEndInsertItemEl))))),
                    _words.Values.OrderBy(w => w.Text, StringComparer.Ordinal).Select(MakeEntry)));
                doc.Save(tmp);
                // Passing null as the backup name replaces the file without keeping a copy of the
                // old one.
                if (File.Exists(StorePath)) File.Replace(tmp, StorePath, null);
                else File.Move(tmp, StorePath);
            }
            catch (Exception ex)
            {
                // 保存できなかったときは一時ファイルを残さず、そのことを知らせる
                try { File.Delete(tmp); } catch (Exception) { }
                // No exception leaves Save, so callers cannot tell that a save failed; the user
                // sees only this message box.
                System.Windows.Forms.MessageBox.Show("単語データを保存できませんでした。\n\n" + ex.Message, "RallaDor",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        private static XElement MakeEntry(Word w)
        {
            // An empty category and a Used of DateTime.MinValue are left out of the element; tags
            // are written sorted ignoring case.
            var el = new XElement("w", new XAttribute("text", w.Text));
            if (!string.IsNullOrEmpty(w.Category)) el.Add(new XAttribute("category", w.Category));
            // Written in UTC, so the round-trip parse in ReadFrom restores the value with a UTC
            // kind.
            if (w.Used != DateTime.MinValue) el.Add(new XAttribute("used", w.Used.ToUniversalTime()));
            foreach (var t in w.Tags.OrderBy(t => t, StringComparer.OrdinalIgnoreCase)) el.Add(new XElement("t", t));
            return el;
        }

        /// <summary>
        /// The empty check also keeps a null key away from TryGetValue, which would throw; lookup
        /// is exact and untrimmed, so Find(" a ") misses the word that AddOrGet(" a ") stored as
        /// "a".
        /// </summary>
        public static Word? Find(string text) =>
            !string.IsNullOrEmpty(text) && _words.TryGetValue(text, out var w) ? w : null;

        /// <summary>
        /// Lazily filtered with ordinal comparison, unlike RenameCategory and DeleteCategory, which
        /// ignore case; a null category matches words whose category is empty.
        /// </summary>
        public static IEnumerable<Word> InCategory(string category) =>
            _words.Values.Where(w => string.Equals(w.Category, category ?? "", StringComparison.Ordinal));

        public static IEnumerable<Word> Uncategorized =>
            _words.Values.Where(w => string.IsNullOrEmpty(w.Category));

        public static int UncategorizedCount =>
            _words.Values.Count(w => string.IsNullOrEmpty(w.Category));

        public static IEnumerable<Word> WithTag(string tag) =>
            _words.Values.Where(w => w.Tags.Contains(tag));

        /// <summary>
        /// Trims the text before use; when the word already exists, the passed category is ignored
        /// and the existing category is only re-declared.
        /// </summary>
        public static Word? AddOrGet(string text, string category = "")
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            text = text.Trim();
            if (!_words.TryGetValue(text, out var w))
            {
                w = new Word { Text = text, Category = category ?? "" };
                _words[text] = w;
            }
            if (!string.IsNullOrEmpty(w.Category)) DeclareCategory(w.Category);
            return w;
        }

        /// <summary>
        /// Removes only the exact key; tags and categories that were declared for the word stay
        /// declared.
        /// </summary>
        public static void Remove(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            _words.Remove(text);
        }

        /// <summary>
        /// When the target text already exists, the two words are merged: for example, renaming
        /// "cat" tagged x onto an existing "Cat" tagged y leaves "Cat" with its own category, tags
        /// x and y, and the later of the two Used times, while "cat" is dropped along with its
        /// category.
        /// </summary>
        public static void RenameWord(string from, string to)
        {
            if (string.IsNullOrWhiteSpace(to)) return;
            to = to.Trim();
            if (string.Equals(from, to, StringComparison.Ordinal)) return;
            var w = Find(from);
            if (w == null) return;
            var existing = Find(to);
            if (existing != null)
            {
                foreach (var t in w.Tags) existing.Tags.Add(t);
                if (w.Used > existing.Used) existing.Used = w.Used;
                _words.Remove(from);
                return;
            }
            _words.Remove(from);
            w.Text = to;
            _words[to] = w;
        }

        /// <summary>
        /// The category is stored untrimmed while its declared copy is trimmed; a null category
        /// clears the word to uncategorized.
        /// </summary>
        public static void SetCategory(string text, string category)
        {
            var w = Find(text);
            if (w == null) return;
            w.Category = category ?? "";
            if (!string.IsNullOrEmpty(w.Category)) DeclareCategory(w.Category);
        }

        public static void MarkUsed(string text)
        {
            var w = Find(text);
            if (w == null) return;
            // Stored in UTC to match what MakeEntry writes and what ReadFrom parses back.
            w.Used = DateTime.UtcNow;
        }

        // ワードに付加したの語の設定を名前付きプリセットとしてワード辞書で共有する。
        public static EndInsertPreset? FindEndInsertPreset(string name)
        {
            // Names are matched ignoring case, and the first preset in saved order wins.
            if (!string.IsNullOrEmpty(name))
                return _endInsertPresets.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            return null;
        }

        /// <summary>
        /// An existing preset whose name matches ignoring case is overwritten in place, keeping its
        /// original casing and its position in the list.
        /// </summary>
        public static void SaveEndInsertPreset(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            var existing = FindEndInsertPreset(name);
            if (existing == null)
            {
                existing = new EndInsertPreset { Name = name };
                _endInsertPresets.Add(existing);
            }
            // The items are cloned so that later edits to the current lists do not change the
            // stored preset.
            existing.WordItems = WordEndInsertItems.Select(i => i.Clone()).ToList();
            existing.SentenceItems = SentenceEndInsertItems.Select(i => i.Clone()).ToList();
        }

        public static void ApplyEndInsertPreset(string name)
        {
            var pre = FindEndInsertPreset(name);
            if (pre == null) return;
            // Replaces the list instances with clones, so editing the current lists afterwards
            // leaves the preset unchanged; an unknown name changes nothing.
            WordEndInsertItems = pre.WordItems.Select(i => i.Clone()).ToList();
            SentenceEndInsertItems = pre.SentenceItems.Select(i => i.Clone()).ToList();
        }

        public static void RenameEndInsertPreset(string from, string to)
        {
            var pre = FindEndInsertPreset(from);
            if (pre == null || string.IsNullOrWhiteSpace(to)) return;
            to = to.Trim();
            // A rename that differs only in case returns early, so "abc" to "ABC" leaves the name
            // as it was.
            if (string.Equals(pre.Name, to, StringComparison.OrdinalIgnoreCase)) return;
            var existing = FindEndInsertPreset(to);
            // Any other preset that already holds the target name is removed, so the renamed
            // preset takes its place while keeping its own position.
            if (existing != null && !ReferenceEquals(existing, pre))
                _endInsertPresets.Remove(existing);
            pre.Name = to;
        }

        public static void RemoveEndInsertPreset(string name)
        {
            var pre = FindEndInsertPreset(name);
            if (pre != null) _endInsertPresets.Remove(pre);
        }

        /// <summary>現在の付加リストの内容と内容一致するプリセット名を返す。無ければ null。</summary>
        public static string? FindMatchingEndInsertPresetName()
        {
            // The first preset in saved order whose word list and sentence list both match the
            // current lists is reported.
            foreach (var p in _endInsertPresets)
            {
                if (EndInsertItemsEqual(p.WordItems, WordEndInsertItems) &&
                    EndInsertItemsEqual(p.SentenceItems, SentenceEndInsertItems))
                    return p.Name;
            }
            return null;
        }

        /// <summary>
        /// Comparison depends on order: the same items in a different order count as a different
        /// list; Text is compared ordinally and Chance and Enabled exactly.
        /// </summary>
        private static bool EndInsertItemsEqual(List<EndInsertItem> a, List<EndInsertItem> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (!string.Equals(a[i].Text, b[i].Text, StringComparison.Ordinal)) return false;
                if (a[i].Chance != b[i].Chance) return false;
                if (a[i].Enabled != b[i].Enabled) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only when the tag is newly added; blank names and names already declared in
        /// any casing return false.
        /// </summary>
        public static bool DeclareTag(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag)) return false;
            tag = tag.Trim();
            if (_declaredTags.Any(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase))) return false;
            _declaredTags.Add(tag);
            return true;
        }

        public static void AddTag(string text, string tag)
        {
            var w = Find(text);
            if (w == null || string.IsNullOrWhiteSpace(tag)) return;
            // The word receives the trimmed tag, whereas RemoveTag removes the given string as
            // passed.
            w.Tags.Add(tag.Trim());
            DeclareTag(tag);
        }

        public static void RemoveTag(string text, string tag)
        {
            var w = Find(text);
            if (w == null) return;
            w.Tags.Remove(tag);
        }

        public static void ToggleTag(string text, string tag)
        {
            var w = Find(text);
            if (w == null) return;
            if (w.Tags.Contains(tag)) RemoveTag(text, tag);
            else AddTag(text, tag);
        }

        /// <summary>
        /// Counts tags ignoring case and lists declared tags with a count of 0 when no word uses
        /// them; for example, a declared "Red" and two words tagged "red" give ("Red", 2), because
        /// setting an existing key keeps its first casing. The result is sorted alphabetically, not
        /// in declared order.
        /// </summary>
        public static List<KeyValuePair<string, int>> AllTags()
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in _declaredTags) counts[t] = 0;
            foreach (var w in _words.Values)
                foreach (var t in w.Tags)
                {
                    counts.TryGetValue(t, out var n);
                    counts[t] = n + 1;
                }
            return counts.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// A read-only view of the live list, so it reflects later declarations and reorders.
        /// </summary>
        public static IReadOnlyList<string> DeclaredTagOrder => _declaredTags;

        public static void ReorderTags(IEnumerable<string> order) => Reorder(_declaredTags, order);

        public static void RenameTag(string from, string to)
        {
            if (string.IsNullOrWhiteSpace(to) || string.Equals(from, to, StringComparison.Ordinal)) return;
            to = to.Trim();
            foreach (var w in _words.Values)
                if (w.Tags.Remove(from)) w.Tags.Add(to);
            // The old name is removed from the declared list and the new one is declared at the
            // end, so declared [a, b, c] with a renamed to z becomes [b, c, z]; if z was already
            // declared, its position is kept.
            int i = _declaredTags.FindIndex(t => string.Equals(t, from, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) _declaredTags.RemoveAt(i);
            DeclareTag(to);
        }

        public static void DeleteTag(string tag)
        {
            // Removes the declared entry ignoring case, then removes the tag string as passed from
            // every word.
            int i = _declaredTags.FindIndex(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) _declaredTags.RemoveAt(i);
            foreach (var w in _words.Values) w.Tags.Remove(tag);
        }

        public static IReadOnlyList<string> Categories => _declaredCategories;

        public static bool DeclareCategory(string category)
        {
            if (string.IsNullOrWhiteSpace(category)) return false;
            category = category.Trim();
            // The reserved uncategorized name is refused in any casing.
            if (string.Equals(category, UncategorizedName, StringComparison.OrdinalIgnoreCase)) return false;
            if (_declaredCategories.Any(c => string.Equals(c, category, StringComparison.OrdinalIgnoreCase))) return false;
            _declaredCategories.Add(category);
            return true;
        }

        /// <summary>
        /// Works the same way as AllTags, except that words with an empty category are not counted.
        /// </summary>
        public static List<KeyValuePair<string, int>> AllCategories()
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in _declaredCategories) counts[c] = 0;
            foreach (var w in _words.Values)
                if (!string.IsNullOrEmpty(w.Category))
                {
                    counts.TryGetValue(w.Category, out var n);
                    counts[w.Category] = n + 1;
                }
            return counts.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static IReadOnlyList<string> DeclaredCategoryOrder => _declaredCategories;

        public static void ReorderCategories(IEnumerable<string> order) => Reorder(_declaredCategories, order);

        public static void RenameCategory(string from, string to)
        {
            if (string.IsNullOrWhiteSpace(to) || string.Equals(from, to, StringComparison.Ordinal)) return;
            to = to.Trim();
            // Words match the old name ignoring case, and their category is set to the trimmed new
            // name.
            foreach (var w in _words.Values)
                if (string.Equals(w.Category, from, StringComparison.OrdinalIgnoreCase)) w.Category = to;
            int i = _declaredCategories.FindIndex(c => string.Equals(c, from, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) _declaredCategories.RemoveAt(i);
            DeclareCategory(to);
        }

        public static void DeleteCategory(string category)
        {
            int i = _declaredCategories.FindIndex(c => string.Equals(c, category, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) _declaredCategories.RemoveAt(i);
            // Words in the deleted category become uncategorized (empty), so they then show up in
            // Uncategorized.
            foreach (var w in _words.Values)
                if (string.Equals(w.Category, category, StringComparison.OrdinalIgnoreCase)) w.Category = "";
        }

        /// <summary>
        /// Builds the new order from the names in order that are declared, keeping only the first
        /// occurrence of each and using the caller's casing, then appends the remaining declared
        /// names in their previous order; for example, declared [a, b, c] with order [c, x, C, a]
        /// becomes [c, a, b].
        /// </summary>
        private static void Reorder(List<string> declared, IEnumerable<string> order)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            foreach (var t in order)
                if (declared.Any(d => string.Equals(d, t, StringComparison.OrdinalIgnoreCase)) && seen.Add(t))
                    result.Add(t);
            foreach (var t in declared)
                if (seen.Add(t))
                    result.Add(t);
            // The list is refilled in place rather than replaced, so the read-only views returned
            // by DeclaredTagOrder and Categories stay valid.
            declared.Clear();
            declared.AddRange(result);
        }
    }
}
