/*
 * Manages the tag, category, word-list, random-line and material-library panels of the main form,
 * plus the settings dialog hook, the font list and the enabled state of the toolbar buttons. Each
 * editing action follows the same path: check the selection, ask the user, change the backing
 * store (the shared word store or the per-folder `_tags` material store), save it, then rebuild
 * the affected combos and lists. `_tagTarget` decides which store the tag actions touch.
 * `_serifLoading` and `_materialLoading` are raised while combos are repopulated.
 * `_genSelectedName` carries the generator's current pick between refreshes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RallaDor {
  public partial class MainForm : Form {
    // タグ操作
    // ════════════════════════════════════════

    private void NewTag() {
      // Material tags are kept per material folder, so a material tag cannot be made until a
      // folder has been chosen.
      if (_tagTarget == TagTarget.Material && string.IsNullOrEmpty(AppSettings.MaterialFolder)) { ShowWarn("先に素材フォルダを設定してください（素材タブの 取り込む...）"); return; }
      string noun = TagTargetNoun;
      string name = InputDialog.Ask(this, "新しい" + noun, noun + "の名前", "");
      if (name == null) return;
      // "Uncategorized" is a pseudo-category for words with an empty category, so its name is
      // refused here, compared after trimming and ignoring case.
      if (_tagTarget == TagTarget.SerifCategory && string.Equals(name.Trim(), WordStore.UncategorizedName, StringComparison.OrdinalIgnoreCase)) { ShowWarn("「" + WordStore.UncategorizedName + "」は未分類を表す予約名のため使えません"); return; }
      switch (_tagTarget) {
        // A new material tag is declared and also attached straight away to every material
        // selected in the list, then the list is reloaded to show it.
        case TagTarget.Material:   _tags.Declare(name);         foreach (string p in _materialList.SelectedPaths) _tags.Add(p, name); _tags.Save(); LoadMaterialList(); break;
        case TagTarget.SerifTag:      WordStore.DeclareTag(name); WordStore.Save(); break;
        case TagTarget.SerifCategory: WordStore.DeclareCategory(name); WordStore.Save(); break;
      }
      // Both the tag tab and the word tab are refreshed whatever the target was, because the word
      // tab's combos and the generator list read tag and category names from the word store.
      RefreshTagTab();
      RefreshSerifTab(); RefreshSerifGenList();
      // The store calls receive the raw input while the selection and status use the trimmed text.
      SelectTagName(name.Trim());
      ShowStatus(noun + "「" + name.Trim() + "」を作りました");
    }

    private void RenameTag() {
      string old = SelectedTagName();
      string noun = TagTargetNoun;
      if (old == null) { ShowWarn("一覧で" + noun + "を選んでください"); return; }
      // The reserved category is blocked both as the old name here and as the new name below.
      if (_tagTarget == TagTarget.SerifCategory && string.Equals(old, WordStore.UncategorizedName, StringComparison.OrdinalIgnoreCase)) { ShowWarn("「" + WordStore.UncategorizedName + "」は未分類を表す予約名のため変更できません"); return; }
      string name = InputDialog.Ask(this, noun + "の名前を変える", "新しい名前", old);
      if (name == null) return;
      if (_tagTarget == TagTarget.SerifCategory && string.Equals(name.Trim(), WordStore.UncategorizedName, StringComparison.OrdinalIgnoreCase)) { ShowWarn("「" + WordStore.UncategorizedName + "」は未分類を表す予約名のため使えません"); return; }
      // A merge prompt appears only when the new name already exists and differs from the old one
      // by more than letter case. Renaming "foo" to "Foo" skips the prompt, while renaming "foo"
      // onto an existing "bar" asks before the two are combined.
      if (CurrentTagCounts().Any(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
          && !string.Equals(old, name, StringComparison.OrdinalIgnoreCase)
          && MessageBox.Show(this, string.Format("「{0}」は既にあります。2つの{1}を1つにまとめますか。", name, noun), noun, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
      switch (_tagTarget) {
        // Material tags also feed the tag filter combo, so that combo is rebuilt before the
        // material list reloads.
        case TagTarget.Material:   _tags.Rename(old, name);         _tags.Save();           RefreshTagFilter(); LoadMaterialList(); break;
        case TagTarget.SerifTag:      WordStore.RenameTag(old, name); WordStore.Save(); break;
        case TagTarget.SerifCategory: WordStore.RenameCategory(old, name); WordStore.Save(); break;
      }
      RefreshTagTab();
      RefreshSerifTab(); RefreshSerifGenList();
      SelectTagName(name.Trim());
    }

    private void DeleteTag() {
      string old = SelectedTagName();
      string noun = TagTargetNoun;
      if (old == null) { ShowWarn("一覧で" + noun + "を選んでください"); return; }
      if (_tagTarget == TagTarget.SerifCategory && string.Equals(old, WordStore.UncategorizedName, StringComparison.OrdinalIgnoreCase)) { ShowWarn("「" + WordStore.UncategorizedName + "」は未分類を表す予約名のため削除できません"); return; }
      // The warning differs by target: deleting a category returns its words to Uncategorized,
      // while deleting a tag only detaches it from words or materials.
      string body = _tagTarget == TagTarget.SerifCategory ? string.Format("カテゴリ「{0}」を消します。属していた単語は未分類に戻りますが、単語そのものは残ります。", old)
                  : _tagTarget == TagTarget.SerifTag      ? string.Format("タグ「{0}」を消します。付いている単語から外れますが、単語そのものは残ります。", old)
                  :                                         string.Format("タグ「{0}」を消します。付いている素材から外れますが、素材そのものは残ります。", old);
      if (MessageBox.Show(this, body, noun, MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) != DialogResult.OK) return;
      switch (_tagTarget) {
        case TagTarget.Material:   _tags.Delete(old); _tags.Save();     RefreshTagFilter(); LoadMaterialList(); break;
        case TagTarget.SerifTag:      WordStore.DeleteTag(old);      WordStore.Save(); break;
        case TagTarget.SerifCategory: WordStore.DeleteCategory(old); WordStore.Save(); break;
      }
      RefreshTagTab();
      RefreshSerifTab(); RefreshSerifGenList();
    }

    /// <summary>単語・セリフタブのカテゴリ選択中キー。すべて=""、未分類=WordStore.UncategorizedName。</summary>
    private string SelectedSerifCategory() {
      // A missing selection (for example, an empty combo) maps to "", the same key as "all".
      var it = _cmbSerifCategory.SelectedItem as SerifCategoryItem;
      return it == null ? "" : it.Category;
    }

    /// <summary>単語・セリフタブのタグ絞り込み選択中キー。なし=""。</summary>
    private string SelectedSerifTagFilter() {
      var it = _cmbSerifTagFilter.SelectedItem as SerifTagFilterItem;
      return it == null ? "" : it.Tag;
    }

    /// <summary>単語・セリフタブの「既存タグを付ける/外す」用のタグ選択中名。取れなければ null。</summary>
    private string SelectedSerifTagApply() {
      // Unlike the other two helpers this one returns null instead of "", because the apply combo
      // has no "none" entry and may be empty.
      var it = _cmbSerifTagApply.SelectedItem as TagItem;
      return it == null ? null : it.Name;
    }

    private void RefreshSerifTab() {
      // Guards against calls made before the word tab's controls exist.
      if (_lstWords == null) return;
      RefreshSerifCategoryCombo();
      RefreshSerifTagFilter();
      LoadSerifList();
    }

    /// <summary>カテゴリコンボを単語集から作り直して選択を戻す。</summary>
    private void RefreshSerifCategoryCombo() {
      // The current key is read before the items are cleared, so the same category can be
      // reselected afterwards.
      string sel = SelectedSerifCategory();
      // The flag is held while items are replaced. The finally clears it even if rebuilding
      // throws.
      _serifLoading = true;
      try {
        _cmbSerifCategory.Items.Clear();
        _cmbSerifCategory.Items.Add(new SerifCategoryItem { Category = "", Display = "カテゴリ：すべて" });
        // Order is fixed: "all" at index 0, Uncategorized at index 1, then real categories with
        // their word counts.
        _cmbSerifCategory.Items.Add(new SerifCategoryItem { Category = WordStore.UncategorizedName, Display = string.Format("カテゴリ：{0} ({1})", WordStore.UncategorizedName, WordStore.UncategorizedCount) });
        foreach (KeyValuePair<string, int> c in WordStore.AllCategories()) _cmbSerifCategory.Items.Add(new SerifCategoryItem { Category = c.Key, Display = string.Format("カテゴリ：{0} ({1})", c.Key, c.Value) });
        int idx = 0;
        // The old key is matched exactly. If it no longer exists (for example, the category was
        // just deleted), idx stays 0 and the combo falls back to "all".
        for (int i = 0; i < _cmbSerifCategory.Items.Count; i++) if (((SerifCategoryItem)_cmbSerifCategory.Items[i]).Category == sel) { idx = i; break; }
        _cmbSerifCategory.SelectedIndex = idx;
      } finally { _serifLoading = false; }
    }

    /// <summary>タグ絞り込みコンボを単語集から作り直して選択を戻す。</summary>
    private void RefreshSerifTagFilter() {
      string sel = SelectedSerifTagFilter();
      _serifLoading = true;
      try {
        _cmbSerifTagFilter.Items.Clear();
        _cmbSerifTagFilter.Items.Add(new SerifTagFilterItem { Tag = "", Display = "絞込：なし" });
        foreach (KeyValuePair<string, int> t in WordStore.AllTags()) _cmbSerifTagFilter.Items.Add(new SerifTagFilterItem { Tag = t.Key, Display = string.Format("絞込：{0} ({1})", t.Key, t.Value) });
        int idx = 0;
        // As with categories, a vanished tag makes the filter fall back to index 0, "none".
        for (int i = 0; i < _cmbSerifTagFilter.Items.Count; i++) if (((SerifTagFilterItem)_cmbSerifTagFilter.Items[i]).Tag == sel) { idx = i; break; }
        _cmbSerifTagFilter.SelectedIndex = idx;
      } finally { _serifLoading = false; }
    }

    /// <summary>「既存タグを付ける/外す」用のタグコンボを単語集から作り直して選択を戻す。</summary>
    private void RefreshSerifTagApplyList() {
      string sel = SelectedSerifTagApply();
      _serifLoading = true;
      try {
        _cmbSerifTagApply.Items.Clear();
        foreach (KeyValuePair<string, int> t in WordStore.AllTags()) _cmbSerifTagApply.Items.Add(new TagItem { Name = t.Key, Label = string.Format("タグ：{0} ({1})", t.Key, t.Value) });
        // With no tags the combo is left with no selection, so SelectedSerifTagApply returns null
        // and ApplySerifTag shows its warning.
        if (_cmbSerifTagApply.Items.Count > 0) {
          int idx = 0;
          for (int i = 0; i < _cmbSerifTagApply.Items.Count; i++) if (((TagItem)_cmbSerifTagApply.Items[i]).Name == sel) { idx = i; break; }
          _cmbSerifTagApply.SelectedIndex = idx;
        }
      } finally { _serifLoading = false; }
    }

    private void LoadSerifList() {
      string cat = SelectedSerifCategory();
      string tag = SelectedSerifTagFilter();
      // The result is built by narrowing: start with all words, replace them with the category
      // subset if one is chosen, then filter by tag.
      IEnumerable<Word> seq = WordStore.Words;
      if (!string.IsNullOrEmpty(cat))
        seq = string.Equals(cat, WordStore.UncategorizedName, StringComparison.Ordinal)
          ? WordStore.Uncategorized
          : WordStore.InCategory(cat);
      if (!string.IsNullOrEmpty(tag))
        seq = seq.Where(w => w.Tags.Contains(tag));
      // Sort index 1 orders by the Used value, largest first. Every other index sorts by text in
      // ordinal order.
      seq = _cmbSerifSort.SelectedIndex == 1 ? seq.OrderByDescending(w => w.Used) : seq.OrderBy(w => w.Text, StringComparer.Ordinal);
      _serifLoading = true;
      _lstWords.BeginUpdate(); _lstWords.Items.Clear();
      foreach (Word w in seq) _lstWords.Items.Add(new WordItem { Text = w.Text });
      _lstWords.EndUpdate();
      _serifLoading = false;
      // The apply-tag combo is rebuilt after every list load so its counts stay current.
      RefreshSerifTagApplyList();
    }

    private void AddWordFromInput() {
      string t = _txtNewWord.Text.Trim();
      if (t.Length == 0) { ShowWarn("単語を入力してください"); return; }
      string cat = SelectedSerifCategory();
      // Choosing "all" or Uncategorized adds the word with an empty category; any other selection
      // files it into that category.
      string catToSet = (string.IsNullOrEmpty(cat) || string.Equals(cat, WordStore.UncategorizedName, StringComparison.Ordinal)) ? "" : cat;
      // Existence is checked before AddOrGet, because afterwards the word always exists and the
      // message could not tell a new word from a duplicate.
      bool existed = WordStore.Find(t) != null;
      WordStore.AddOrGet(t, catToSet);
      WordStore.Save();
      _txtNewWord.Clear();
      RefreshSerifCategoryCombo();
      LoadSerifList();
      if (existed) ShowWarn("「" + t + "」は既に登録されています");
      else ShowStatus("単語「" + t + "」を登録しました");
    }

    private void EditSelectedWord() {
      List<WordItem> items = _lstWords.SelectedItems.Cast<WordItem>().ToList();
      if (items.Count == 0) { ShowWarn("一覧で単語を選んでください"); return; }
      if (items.Count > 1) { ShowWarn("編集は1個だけ選んでください"); return; }
      string oldText = items[0].Text;
      string newText = _txtNewWord.Text.Trim();
      if (newText.Length == 0) { ShowWarn("単語を入力してください"); return; }
      // The comparison is ordinal, so a change in letter case alone counts as a change and goes
      // through.
      if (string.Equals(oldText, newText, StringComparison.Ordinal)) { ShowWarn("変更がありません"); return; }
      if (WordStore.Find(newText) != null) {
        // The default button is No, so pressing Enter does not merge into the existing word.
        if (MessageBox.Show(this, "「" + newText + "」は既にあります。統合しますか？", "確認", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
      }
      WordStore.RenameWord(oldText, newText);
      WordStore.Save();
      LoadSerifList();
      ShowStatus("「" + oldText + "」を「" + newText + "」に変更しました");
    }

    private void MoveSelectedWords() {
      List<string> words = _lstWords.SelectedItems.Cast<WordItem>().Select(w => w.Text).ToList();
      if (words.Count == 0) { ShowWarn("一覧で単語を選んでください"); return; }
      // Uncategorized is offered first in the picker and is turned back into an empty category
      // below.
      var names = new List<string> { WordStore.UncategorizedName };
      names.AddRange(WordStore.Categories);
      // The current category is preselected only for a single word. With several words cur is
      // null, and curName falls to Uncategorized.
      string cur = words.Count == 1 ? (WordStore.Find(words[0])?.Category ?? "") : null;
      string curName = string.IsNullOrEmpty(cur) ? WordStore.UncategorizedName : cur;
      string picked = TagPickerPopup.Pick(_btnWordMove, names, curName);
      if (picked == null) return;
      string setCat = string.Equals(picked, WordStore.UncategorizedName, StringComparison.Ordinal) ? "" : picked;
      foreach (string w in words) WordStore.SetCategory(w, setCat);
      WordStore.Save();
      RefreshSerifCategoryCombo();
      LoadSerifList();
      ShowStatus(string.Format("単語 {0}個を「{1}」へ移動しました", words.Count, picked));
    }

    private void DeleteSelectedWords() {
      List<string> words = _lstWords.SelectedItems.Cast<WordItem>().Select(w => w.Text).ToList();
      if (words.Count == 0) { ShowWarn("一覧で単語を選んでください"); return; }
      string body = words.Count == 1 ? "単語「" + words[0] + "」を削除します。\nこの操作は取り消せません。" : string.Format("選んでいる単語 {0}個を削除します。\nこの操作は取り消せません。", words.Count);
      DestructiveChoice choice = DestructiveConfirmDialog.Ask(this, "単語の削除", body);
      if (choice == DestructiveChoice.Cancel) return;
      // If the user asked for a backup and it fails, nothing is deleted.
      if (choice == DestructiveChoice.BackupAndRun && !RunBackupOrAbort()) return;
      foreach (string t in words) WordStore.Remove(t);
      WordStore.Save();
      // The input box is cleared because it may still hold the text of a word that is now gone.
      _txtNewWord.Clear();
      RefreshSerifCategoryCombo();
      LoadSerifList();
      ShowStatus(string.Format("単語 {0}個を削除しました", words.Count));
    }

    private void ApplySerifTag(bool add) {
      string tag = SelectedSerifTagApply();
      // A null tag means the apply combo is empty, that is, no word tags have been declared yet.
      if (tag == null) { ShowWarn("タグタブでタグを作ってください"); return; }
      List<string> words = _lstWords.SelectedItems.Cast<WordItem>().Select(w => w.Text).ToList();
      if (words.Count == 0) { ShowWarn("一覧で単語を選んでください"); return; }
      foreach (string w in words)
        if (add) WordStore.AddTag(w, tag);
        else WordStore.RemoveTag(w, tag);
      WordStore.Save();
      // The tag filter is rebuilt so its per-tag word counts reflect the additions or removals.
      RefreshSerifTagFilter();
      LoadSerifList();
      ShowStatus(string.Format("単語 {0}個の「{1}」を{2}", words.Count, tag, add ? "付けました" : "外しました"));
    }

    /// <summary>一覧で選んだ単語を、セリフ本文の末尾に足す。</summary>
    private void InsertWordFromList() {
      // Only the primary selected item is used, even when several words are selected.
      var item = _lstWords.SelectedItem as WordItem;
      if (item == null) return;
      BubbleData b = _canvas.SelectedBubble;
      // Text is added only while a speech bubble is selected, since the line text box edits that
      // bubble.
      if (b == null || !b.IsBubble) { ShowWarn("吹き出しを選んでください"); return; }
      _txtSerifText.Text += item.Text;
      // Inserting counts as a use, which affects the "most used" sort of the word list.
      WordStore.MarkUsed(item.Text);
      WordStore.Save();
    }

    // ────────── セリフ生成（カテゴリ／タグから、ランダム）──────────

    private bool GenTargetIsCategory { get { return _cmbGenTarget.SelectedIndex == 0; } }

    private IEnumerable<string> CurrentGenNames() {
      // Combo index 0 means categories and any other index means tags; only the names are kept,
      // not the counts.
      return (GenTargetIsCategory ? WordStore.AllCategories() : WordStore.AllTags()).Select(kv => kv.Key);
    }

    private void RefreshSerifGenList() {
      // Also used as a guard while the form is still being built.
      if (_btnGenPick == null) return; // UI構築途中
      List<string> names = CurrentGenNames().ToList();
      // The previous pick is kept while it still exists; otherwise the first name is chosen, or
      // null when there are none.
      if (_genSelectedName == null || !names.Contains(_genSelectedName))
        _genSelectedName = names.Count > 0 ? names[0] : null;
      UpdateGenPickButtonText();
    }

    private void UpdateGenPickButtonText() {
      string noun = GenTargetIsCategory ? "カテゴリ" : "タグ";
      // With no pick the button shows a prompt such as "choose a tag"; the arrow marks it as a
      // drop-down.
      _btnGenPick.Text = (_genSelectedName ?? (noun + "を選ぶ")) + "  ▾";
    }

    private void OpenGenPicker() {
      // A null result means the picker was dismissed, and the current pick is kept.
      string picked = TagPickerPopup.Pick(_btnGenPick, CurrentGenNames(), _genSelectedName);
      if (picked == null) return;
      _genSelectedName = picked;
      UpdateGenPickButtonText();
    }

    private void OpenGenDetailPopup() {
      EndInsertDetailPopup.Show(_btnGenDetail);
    }

    private void ApplySerifGeneration() {
      bool isCat = GenTargetIsCategory;
      if (_genSelectedName == null) { ShowWarn(isCat ? "カテゴリを選んでください" : "タグを選んでください"); return; }
      List<string> pool = (isCat ? WordStore.InCategory(_genSelectedName) : WordStore.WithTag(_genSelectedName))
        .Select(w => w.Text).ToList();
      // An empty pool stops before any bubble is created.
      if (pool.Count == 0) { ShowWarn("この" + (isCat ? "カテゴリ" : "タグ") + "に単語がありません"); return; }
      var b = _canvas.SelectedBubble;
      if (b == null || !b.IsBubble) {
        // If no bubble is selected, one is added and its new selection is used. If that still
        // yields no bubble, generation quietly stops.
        AddBubble();
        b = _canvas.SelectedBubble;
        if (b == null || !b.IsBubble) return;
      }
      // Requesting more words than the pool holds is capped: asking for 5 from a pool of 3 gives 3
      // words.
      int count = Math.Min((int)_numGenCount.Value, pool.Count);
      var words = new List<string>();
      var sb = new System.Text.StringBuilder();
      // All draws from the shared random source happen under its lock, so one generation's
      // sequence of Next calls is not interleaved with other users of _seedSource.
      lock (_seedSource) {
        // 重複なしで N 語をランダム選択（プールが N 以上ある前提。足りなくても取れる分だけ）
        var remaining = new List<string>(pool);
        for (int i = 0; i < count; i++) {
          // Each drawn word is removed from the working copy, so no word repeats. For a pool
          // [a,b,c], drawing index 1 takes b and leaves [a,c] for the next draw.
          int idx = _seedSource.Next(remaining.Count);
          words.Add(remaining[idx]);
          remaining.RemoveAt(idx);
        }
        for (int i = 0; i < words.Count; i++) {
          sb.Append(words[i]);
          // Word-end inserts and the newline go only between words, never after the last one.
          // Three words give "w1(+inserts)\r\nw2(+inserts)\r\nw3".
          if (i < words.Count - 1) {
            foreach (EndInsertItem it in WordStore.WordEndInsertItems)
              if (it.Enabled && _seedSource.Next(100) < it.Chance) sb.Append(it.Text);
            sb.Append("\r\n"); // 単語区切りは改行
          }
        }
        // Sentence-end inserts are rolled once, after the final word.
        foreach (EndInsertItem it in WordStore.SentenceEndInsertItems)
          if (it.Enabled && _seedSource.Next(100) < it.Chance) sb.Append(it.Text);
      }
      // The generated text replaces the line text outright instead of appending to it.
      _txtSerifText.Text = sb.ToString();
      foreach (string w in words) WordStore.MarkUsed(w);
      WordStore.Save();
      ShowStatus(string.Format("セリフを生成しました（{0}語）", words.Count));
    }

    // ════════════════════════════════════════
    // 素材ライブラリ
    // ════════════════════════════════════════

    private void RefreshMaterialList() {
      string folder = AppSettings.MaterialFolder ?? "";
      // The tag store is reloaded from the current base folder, so every later call in this method
      // must run after this line.
      _tags = MaterialTagStore.Load(folder);
      // The delegate reads the apply-tag selection each time it is called, so it follows later
      // selection changes without being reassigned.
      _materialList.HasMarkTag = p => {
        string tag = SelectedApplyTag();
        return tag != null && _tags.Has(p, tag);
      };
      // When Relink reports reattached entries, the store is saved at once and the count is shown.
      int relinked = _tags.Relink();
      if (relinked > 0) { _tags.Save(); ShowStatus(string.Format("移動された素材 {0}個のタグを付け直しました", relinked)); }
      CheckMissingMaterialsAndNotify();
      RefreshTagFilter();
      RefreshTagTab();
      _chkMaterialSub.Checked = AppSettings.MaterialIncludeSubfolders;
      _tipBottom.SetToolTip(_cmbMaterialFolder, string.IsNullOrEmpty(folder) ? "" : "基準フォルダ: " + folder);

      _materialLoading = true;
      try {
        _cmbMaterialFolder.Items.Clear();
        // The folder combo has three states: no base folder set, base folder missing on disk, or
        // the base folder's subfolders with the saved subfolder reselected.
        if (string.IsNullOrEmpty(folder)) {
          _cmbMaterialFolder.Items.Add(new MaterialFolderItem { Relative = "", Display = "(基準フォルダ未設定 → 取り込む... で設定)" });
          _cmbMaterialFolder.SelectedIndex = 0;
        } else if (!System.IO.Directory.Exists(folder)) {
          _cmbMaterialFolder.Items.Add(new MaterialFolderItem { Relative = "", Display = "見つかりません: " + folder });
          _cmbMaterialFolder.SelectedIndex = 0;
        } else {
          foreach (MaterialFolderItem it in MaterialFolders.Build(folder)) _cmbMaterialFolder.Items.Add(it);
          int sel = 0;
          for (int i = 0; i < _cmbMaterialFolder.Items.Count; i++)
            if (string.Equals(((MaterialFolderItem)_cmbMaterialFolder.Items[i]).Relative, AppSettings.MaterialSubFolder ?? "", StringComparison.OrdinalIgnoreCase)) { sel = i; break; }
          _cmbMaterialFolder.SelectedIndex = sel;
        }
      } finally { _materialLoading = false; }
      // The material list is reloaded once, after the loading flag is lowered.
      LoadMaterialList();
    }

    /// <summary>行方不明の素材があって未通知なら復旧方法の選択肢を出す。</summary>
    private void CheckMissingMaterialsAndNotify() {
      int miss = _tags.CountMissing();
      // _missingMaterialsNotifiedFor holds the count last reported. 3 missing prompts once,
      // staying at 3 stays silent, and rising to 4 prompts again. Dropping to 0 resets it, so a
      // later loss is reported afresh.
      if (miss == 0) { _missingMaterialsNotifiedFor = 0; return; }
      if (miss == _missingMaterialsNotifiedFor) return;
      _missingMaterialsNotifiedFor = miss;
      using (var dlg = new MaterialMissingRecoveryDialog(miss)) {
        dlg.ShowDialog(this);
        switch (dlg.Choice) {
          case MaterialMissingChoice.Clean:    CleanMissingMaterials(); break;
          case MaterialMissingChoice.ResetAll: ResetAllMaterialTags(); break;
        }
      }
    }

    /// <summary>行方不明の素材のタグ・使用履歴を削除して整理する。</summary>
    private void CleanMissingMaterials() {
      int miss = _tags.CountMissing();
      if (miss == 0) return;
      if (MessageBox.Show(this, string.Format("行方不明の素材が{0}個あります。タグ・使用履歴を削除して整理しますか？", miss), "行方不明の素材の整理", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
      // The removed count comes from Prune, which may differ from the count shown in the prompt.
      int removed = _tags.Prune();
      _tags.Save();
      ShowStatus(string.Format("行方不明の素材 {0}個のタグ・使用履歴を削除しました", removed));
      // The full reload runs CheckMissingMaterialsAndNotify again, which resets the notification
      // counter once nothing is missing.
      RefreshMaterialList();
    }

    /// <summary>全素材のタグ・使用履歴を破棄して作り直す。取消不能なのでバックアップしてから（単語集の削除と同じ形式）。</summary>
    private void ResetAllMaterialTags() {
      DestructiveChoice choice = DestructiveConfirmDialog.Ask(this, "タグ・使用履歴の全リセット", "全ての素材のタグ付け・使用履歴を破棄して作り直します。\nこの操作は取り消せません。");
      if (choice == DestructiveChoice.Cancel) return;
      if (choice == DestructiveChoice.BackupAndRun && !RunBackupOrAbort()) return;
      _tags.ResetAll();
      _tags.Save();
      ShowStatus("タグ・使用履歴を全てリセットしました");
      // The full reload also rebuilds the tag filter, the tag tab and the material list from the
      // reset store.
      RefreshMaterialList();
    }

    /// <summary>
    /// 取消不能な処理の直前にバックアップを取る。
    /// 戻り値は true なら処理を続けてよい。失敗時は理由を出して false（呼び出し側は処理を中止）。
    /// </summary>
    private bool RunBackupOrAbort() {
      string path, err;
      if (DataBackup.Run(out path, out err)) { ShowStatus("バックアップしました: " + path); return true; }
      MessageBox.Show(this, "バックアップできませんでした。処理を中止します。\n\n" + err, "バックアップ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      ShowError("バックアップできなかったため中止しました");
      return false;
    }

    /// <summary>素材一覧を作り直す。</summary>
    private void LoadMaterialList() {
      string folder = AppSettings.MaterialFolder ?? "";
      var item = _cmbMaterialFolder.SelectedItem as MaterialFolderItem;
      string sub = item == null ? "" : item.Relative;
      // An empty subfolder means the base folder itself. With no base folder, dir is empty.
      string dir = string.IsNullOrEmpty(folder) ? "" : (string.IsNullOrEmpty(sub) ? folder : System.IO.Path.Combine(folder, sub));
      string tag = SelectedTagFilter();
      bool seqOnly = _chkMaterialSeqOnly.Checked;
      // SelectedIndex is -1 when nothing is selected, so it is clamped to 0, meaning "no length or
      // kind filter".
      int lenIdx = Math.Max(0, _cmbMaterialLen.SelectedIndex);
      int kindIdx = Math.Max(0, _cmbMaterialKind.SelectedIndex);
      // The search text is width-folded here, once per load, rather than once per file.
      string nameHas = WidthFold(_txtMaterialNameHas.Text.Trim());
      bool nameHead = _cmbMaterialNameMode.SelectedIndex != 1;
      bool nameFiltering = lenIdx > 0 || kindIdx > 0 || nameHas.Length > 0;
      // A fresh dictionary is made for each load and shared by every IsSequenceBase call of that
      // load.
      var seqBases = seqOnly ? new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase) : null;
      // With no active criterion the filter stays null, so Load receives no predicate at all.
      // Otherwise a path must pass each check in order: tag, sequence, length, kind, then name
      // text.
      Func<string, bool> filter = (string.IsNullOrEmpty(tag) && !seqOnly && !nameFiltering) ? (Func<string, bool>)null : p => {
        if (!string.IsNullOrEmpty(tag) && !_tags.Has(p, tag)) return false;
        if (seqOnly && !(IsSequenceNumbered(p) || IsSequenceBase(p, seqBases))) return false;
        if (!MatchesNameLength(p, lenIdx)) return false;
        if (!MatchesNameKind(p, kindIdx)) return false;
        return MatchesNameHas(p, nameHas, nameHead);
      };
      switch (_cmbMaterialSort.SelectedIndex) {
        case 1:  _materialList.Sort = (a, b) => MaterialLibraryView.CompareByName(b, a); break; // ファイル名の降順
        // b is compared against a, so the most recently used materials come first.
        case 2:  _materialList.Sort = (a, b) => _tags.LastUsed(b).CompareTo(_tags.LastUsed(a)); break; // 使用が新しい順
        default: _materialList.Sort = null; break;                      // ファイル名の昇順
      }
      _materialList.Load(dir, AppSettings.MaterialIncludeSubfolders, filter);
      _lblMaterialCount.Text = string.Format("{0}件", _materialList.Count);
      // The tag list and tag filter are refreshed after Load, so they reflect the new contents.
      RefreshMaterialTagList();
      RefreshTagFilter();
    }

    // ════════════════════════════════════════
    // 設定
    // ════════════════════════════════════════

    private void OpenSettings() {
      using (var dlg = new SettingsForm()) {
        // Dependent UI is refreshed only when the dialog returns OK; Cancel leaves everything as
        // it was.
        if (dlg.ShowDialog(this) == DialogResult.OK) {
          RefreshFontCombo();
          UpdateSaveWarning();
          UpdateExternalAppButtons();
          ApplyUiScaleSetting();
          StoreLayoutForCurrentMonitor();
          RefreshPlusShortcutHints();
        }
      }
    }


    public void RefreshFontCombo() {
      // The current font is remembered by its text and reselected after the rebuild. If it is
      // gone, the first entry is chosen, or none when the list is empty.
      string sel = _cmbFont.Text;
      _suppressPanelSync = true;
      _cmbFont.Items.Clear();
      var missing = new List<string>();
      foreach (string fam in AppSettings.FavoriteFonts) {
        if (IsFontInstalled(fam)) _cmbFont.Items.Add(fam);
        else missing.Add(fam);
      }
      // If none of the favourite fonts is installed, the list is filled from a fixed set of common
      // Japanese fonts, keeping only those present.
      if (_cmbFont.Items.Count == 0) {
        // 設定が壊れていたときの保険。環境にある候補から拾う
        foreach (string fam in new[] { "Yu Gothic", "Meiryo", "MS Gothic" })
          if (IsFontInstalled(fam)) _cmbFont.Items.Add(fam);
      }
      int idx = _cmbFont.Items.IndexOf(sel);
      _cmbFont.SelectedIndex = idx >= 0 ? idx : (_cmbFont.Items.Count > 0 ? 0 : -1);
      _suppressPanelSync = false;

      // 登録されていてこのPCに無いフォントは一覧から除き、黙って消さずに知らせる。
      // 標準の組込みフォントは知らせる対象から除く。
      missing.RemoveAll(f => Array.IndexOf(AppSettings.DefaultFavoriteFonts, f) >= 0);
      if (missing.Count > 0) {
        MessageBox.Show(this,
          "次のフォントが見つからないため、一覧から除外しました。\n\n　" + string.Join("\n　", missing) + "\n\n「設定 > フォント」で登録内容を確認してください。",
          "RallaDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
    }

    private void UpdateButtonStates() {
      _btnUndo.Enabled = _canvas.CanUndo;
      // _currentFileIdx is -1 when no file is open, which disables both Prev and Next. At index 0
      // of 3 files, Prev is off and Next is on.
      _btnPrev.Enabled = _currentFileIdx > 0;
      _btnNext.Enabled = _currentFileIdx >= 0 && _currentFileIdx < _fileList.Count - 1;
      // Saving needs both a loaded image and a known file path.
      bool hasImage = _canvas.HasImage && !string.IsNullOrEmpty(_currentFilePath);
      SetBottomBtn(_btnSave, hasImage, SaveBtnColor);
      SetBottomBtn(_btnSaveState, hasImage, SaveStateBtnColor);
      SetBottomBtn(_btnClearAll, _canvas.Bubbles.Count > 0, ClearBtnColor);
      // Each external-app button is enabled only when an image is loaded and that slot is
      // configured. The setting at the same index also supplies the button's colour.
      for (int i = 0; i < _btnExternalApp.Length; i++) SetBottomBtn(_btnExternalApp[i], hasImage && AppSettings.ExternalApps[i].IsConfigured, AppSettings.ExternalApps[i].Color);
      UpdatePreviewButtonState();
    }
  }
}
