/*
 * Holds one screen's saved window layout: location, pixel size, maximized state, right panel
 * width, thumbnail visibility and size, splitter ratio and UI scale. Thumbnail display and
 * following DPI both default to on.
 */
using System.Drawing;

namespace RallaDor
{
    /// <summary>
    /// 自動保存ウィンドウ配置の1画面分。
    /// </summary>
    public class WindowPlacement
    {
        public string Device { get; set; } = "";
        public Point Location { get; set; }
        /// <summary>ウィンドウ幅高さ（ピクセル）。</summary>
        public Size Size { get; set; }
        public bool Maximized { get; set; }
        public int RightPanelWidth { get; set; }
        public bool ShowThumbnailPanel { get; set; } = true;
        public int ThumbnailSize { get; set; }
        /// <summary>メイン画面の分割比率</summary>
        public double SplitterRatioMain { get; set; }
        /// <summary>UI表示倍率[%]</summary>
        public int UiScalePercent { get; set; }
        public bool UiFollowDpi { get; set; } = true;
    }
}
