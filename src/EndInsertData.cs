/*
 * Defines end-insertion data: a named preset holds separate word and sentence candidate lists, and
 * each candidate has its text, an insertion chance in percent and an on switch.
 */
using System.Collections.Generic;

namespace RallaDor
{
    // ----- 末尾付与の候補項目 -----
    public class EndInsertItem
    {
        public string Text { get; set; } = "";
        public int Chance { get; set; } = 50;       // 入れ込み確率（%）
        public bool Enabled { get; set; } = true;   // オンの時だけ入れ込む

        /// <summary>
        /// Returns a field-by-field copy, so edits to the copy leave the original item unchanged.
        /// </summary>
        public EndInsertItem Clone()
        {
            return new EndInsertItem { Text = Text, Chance = Chance, Enabled = Enabled };
        }
    }

    // ----- 末尾付与のセット -----
    // 単語と文章それぞれの候補リストを名前付きで持つ
    public class EndInsertPreset
    {
        public string Name { get; set; } = "";
        public List<EndInsertItem> WordItems { get; set; } = new List<EndInsertItem>();
        public List<EndInsertItem> SentenceItems { get; set; } = new List<EndInsertItem>();
    }
}
