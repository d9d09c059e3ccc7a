/*
 * Holds one word entry: its text, an optional category, a case-insensitive set of attribute tags
 * and when it was last used.
 */
using System;
using System.Collections.Generic;

namespace RallaDor
{
    public class Word
    {
        public string Text { get; set; } = "";
        public string Category { get; set; } = "";              // 分類（空なら未分類）
        public HashSet<string> Tags { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // 属性タグ（複数可）
        public DateTime Used { get; set; } = DateTime.MinValue; // 最終使用日
    }
}
