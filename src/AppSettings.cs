/*
 * Keeps the application's settings as static properties with built-in defaults, and reads and
 * writes them as one XML file in the program folder. Until Load runs, each property holds its
 * initializer value. Load then reads each element that is present, falls back to defaults for
 * missing ones, clamps a few ranges and migrates older keys. Save rebuilds the document from the
 * current values in matching formats. Window position and layout are kept per display device in
 * WindowPlacements, alongside one global copy, and folder history and custom colors are
 * newest-first lists without duplicates, each with a fixed cap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace RallaDor
{
    /// <summary>
    /// Both enums are saved by member name and read back with Enum.TryParse, so renaming a member
    /// makes older files keep the current SaveDest or SaveName instead of the stored one.
    /// </summary>
    public enum SaveDestMode { SameFolder, SiblingFolder, SubFolder }
    public enum SaveNameMode { SameName, AppendSuffix, Timestamp }

    /// <summary>
    /// アプリケーション設定項目と永続化
    /// </summary>
    public static class AppSettings
    {
        #region プロパティ
        /// <summary>
        /// These are the global UI scale values; StoreLayout also records a copy per device, and
        /// Load reads a missing per-device UiScalePercent as 0 rather than 100.
        /// </summary>
        public static bool UiFollowDpi { get; set; } = true;
        public static int  UiScalePercent { get; set; } = 100;
        // 画面(デバイス名)ごとの配置. 接続中のモニタ構成を識別して復元する
        public static List<WindowPlacement> WindowPlacements { get; } = new List<WindowPlacement>();
        /// <summary>
        /// StorePlacement sets this to the device it last recorded; it is left unchanged when
        /// StorePlacement gets an empty device name.
        /// </summary>
        public static string LastWindowDevice { get; set; } = "";
        /// <summary>
        /// This device-independent geometry is changed by Load only when its WindowLocation or
        /// WindowSize element exists, and each missing coordinate inside falls back to these same
        /// numbers.
        /// </summary>
        public static Point WindowLocation { get; set; } = new Point(100, 100);
        public static Size WindowSize { get; set; } = new Size(1280, 800);
        public static bool WindowMaximized { get; set; } = false;
        /// <summary>
        /// 0.182 is about 100 / (100 + 452), the ratio in the note; Load keeps the current value
        /// when the stored text is missing or not a number in invariant format, instead of
        /// throwing.
        /// </summary>
        public static double SplitterRatioMain { get; set; } = DefaultSplitterRatioMain;  // 左右(約100:452)
        public static int RightPanelWidth { get; set; } = DefaultRightPanelWidth;
        public static int ThumbnailSize { get; set; } = DefaultThumbnailSize;
        public static bool ShowThumbnailPanel { get; set; } = true;
        public static string LastFolder { get; set; } = "";
        /// <summary>
        /// Load clears and refills this list in place, so a reference held to it stays valid across
        /// Load.
        /// </summary>
        public static List<string> FolderHistory { get; set; } = new List<string>();
        // 画像素材の「画像フォルダ」
        public static string ImageBaseFolder { get; set; } = "";
        // 生成の候補数
        public static int GenCount { get; set; } = 3;
        /// <summary>
        /// DefaultRightPanelWidth and DefaultThumbnailSize also act as Load's fallbacks for missing
        /// elements, so changing one changes both the initial value and the fallback.
        /// </summary>
        public const double DefaultSplitterRatioMain = 0.182;
        public const int DefaultRightPanelWidth = 590;
        public const int DefaultThumbnailSize = 100;
        // ショートカットキー(Keys の文字列表現, 空なら無効)
        public static string ShortcutAddBubble { get; set; } = "Ctrl+F";
        /// <summary>
        /// A missing element restores the default shortcut on Load, but an empty element reads as
        /// "" and keeps the shortcut off, since only null triggers the fallback.
        /// </summary>
        public static string ShortcutAddStamp { get; set; } = "Ctrl+P";
        public static string ShortcutAddMaterial { get; set; } = "Ctrl+M";
        public static string ShortcutAddTag { get; set; } = "Ctrl+T";
        // ウィンドウ・ダイアログのサイズ(論理ピクセル)
        public static Size HelpWindowSize { get; set; } = Size.Empty;   // ショートカット一覧ウィンドウ
        public static Size FolderDialogSize { get; set; } = Size.Empty; // 保存先フォルダの設定ダイアログ
        // 保存設定
        private const int HistoryMax = 20;
        public static SaveDestMode SaveDest { get; set; } = SaveDestMode.SiblingFolder;
        public static string FolderSuffix { get; set; } = "_serif";   // セリフ・サブフォルダなし
        public static string SubFolderSuffix { get; set; } = "";      // セリフ・サブフォルダあり
        public static SaveNameMode SaveName { get; set; } = SaveNameMode.SameName;
        public static string FileSuffix { get; set; } = "_serif";
        public static string SaveFormat { get; set; } = "png";        // png | jpeg
        public static int SaveQuality { get; set; } = 90;             // JPEG品質
        public static bool AutoSave { get; set; } = false;            // セリフ入力中に自動で保存する(通常モード)
        public static int SmmAutoSave { get; set; } = 0;              // SMM: 自動保存する前回整形からの入力停止秒数(0=しない)
        // 最後に使ったセリフ設定(新規/入れ替え時のプリセット)
        public static BubbleData LastBubble { get; set; } = new BubbleData();
        // 背景画像素材
        public static string MaterialFolder { get; set; } = "";   // 空=「画像素材無し」
        public static bool MaterialIncludeSubfolders { get; set; } = true;
        public static string MaterialSubFolder { get; set; } = ""; // 追加入力先サブフォルダ(相対。空=ルート)
        public static string MaterialImportSourceFolder { get; set; } = "";  // 取り込み: 素材が1枚も入っていない時に開くフォルダ
        public static bool MaterialNewFolderSibling { get; set; } = false;   // サブフォルダ新規作成: true=既定階層と同階層に作る / false=既定階層の中に作る
        public static int MaterialSizePercent { get; set; } = 20;  // 表示サイズ(%)
        /// <summary>
        /// Colors are stored as #RRGGBB without alpha; Load falls back to black, or white for the
        /// outline, when the text is missing or malformed.
        /// </summary>
        public static Color MaterialColor { get; set; } = Color.Black;    // 色
        public static bool MaterialOutline { get; set; } = false; // 縁取り
        public static Color MaterialOutlineColor { get; set; } = Color.White;
        public static int MaterialOutlineWidth { get; set; } = 8; // 縁の太さ(px, 原寸基準)
        public static int MaterialWobble { get; set; } = 0;        // 揺らぎ(0-100)
        public static int MaterialTiltRandom { get; set; } = 0;    // 傾きのランダム
        public static int MaterialSizeRandom { get; set; } = 0;    // サイズのランダム(±%)
        public static int MaterialRotation { get; set; } = 0;      // 回転(度, -180..180)
        public static int MaterialSortMode { get; set; } = 0;      // 並び順
        public static int MaterialThumbSize { get; set; } = 84;   // ボタンサイズ(px)
        // セリフ吹き出し付き素材へセリフを入れるモード
        public static bool MaterialBubbleEnabled { get; set; } = false;
        public static string MaterialBubbleTemplate { get; set; } = ""; // 選択した吹き出しの文字列テンプレート
        public static int MaterialBubblePadX { get; set; } = 0;          // セリフ領域の微調整(原寸基準px)
        public static int MaterialBubblePadY { get; set; } = 0;
        // スタンプ機能の色
        public static Color StampColor { get; set; } = Color.FromArgb(0xF5, 0xC4, 0x00);
        // 外部アプリとの連携
        public static string MmrExePath { get; set; } = "";
        /// <summary>
        /// The getter returns the same three-element array each time; Load overwrites the fields of
        /// each slot in document order rather than replacing the array.
        /// </summary>
        public static ExternalApp[] ExternalApps { get; } = { new ExternalApp(), new ExternalApp(), new ExternalApp() };
        // 起動時に更新を確認する
        public static bool CheckUpdateOnStartup { get; set; } = false;
        /// <summary>
        /// Only Load sets this: it is true when the file did not exist at that call, and every
        /// property then keeps its default.
        /// </summary>
        public static bool IsFirstRun { get; private set; } = false;  // 初回起動(設定ファイルが無かった)
        /// <summary>
        /// Resolved once when the class is first used, from the folder of the running executable,
        /// so settings live beside the program rather than in a user profile folder.
        /// </summary>
        public static readonly string SettingsPath = Path.Combine(System.Windows.Forms.Application.StartupPath, "settings.xml");
        // お気に入りフォント(一覧の先頭に出る)
        public static readonly string[] DefaultFavoriteFonts =
        {
            "Yu Gothic", "Yu Mincho", "Meiryo", "MS Gothic", "MS Mincho", "BIZ UDGothic", "BIZ UDMincho Medium",
        };
        /// <summary>
        /// The List constructor copies DefaultFavoriteFonts, so edits to FavoriteFonts leave the
        /// default array untouched.
        /// </summary>
        public static List<string> FavoriteFonts { get; set; } = new List<string>(DefaultFavoriteFonts);

        // 作業フォルダ
        public static string WorkFolder { get; set; } = "";
        // 置き換えてセーブしたとき旧ファイルをバックアップフォルダへ移す
        public static bool BackupOverwritten { get; set; } = false;
        public static string BackupFolder { get; set; } = "";

        // よく使う色(カスタム色に登録したもの。新しい順・重複なし・最大16件)
        public static List<string> CustomColors { get; set; } = new List<string>();
        public const int CustomColorSlots = 16;
        public const int CustomColorColumns = 8;
        #endregion
        #region 画面別の配置
        /// <summary>
        /// Returns the first placement whose Device matches ignoring case, or null for an empty
        /// name or no match, so names differing only in case share one entry.
        /// </summary>
        public static WindowPlacement FindPlacement(string device)
        {
            if (string.IsNullOrEmpty(device)) return null;
            return WindowPlacements.FirstOrDefault(w => string.Equals(w.Device, device, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// 配置を記録する。デバイス名=接続中のモニタ構成を識別する
        /// </summary>
        public static void StorePlacement(string device, Point loc, Size size, bool maximized)
        {
            // An empty device yields null here, so nothing is recorded and LastWindowDevice keeps
            // its old value.
            WindowPlacement p = GetOrCreatePlacement(device);
            if (p == null) return;
            p.Location = loc; p.Size = size; p.Maximized = maximized;
            LastWindowDevice = device;
        }
        /// <summary>
        /// 見た目(レイアウト)を記録する。これも画面構成ごとに持つ
        /// </summary>
        public static void StoreLayout(string device, int rightPanelWidth, double splitterRatioMain, int thumbnailSize,
            bool showThumbnailPanel, int uiScalePercent, bool uiFollowDpi)
        {
            // Unlike StorePlacement, this leaves LastWindowDevice alone; it creates the device's
            // entry if none exists yet.
            WindowPlacement p = GetOrCreatePlacement(device);
            if (p == null) return;
            p.RightPanelWidth = rightPanelWidth; p.SplitterRatioMain = splitterRatioMain; p.ThumbnailSize = thumbnailSize;
            p.ShowThumbnailPanel = showThumbnailPanel; p.UiScalePercent = uiScalePercent; p.UiFollowDpi = uiFollowDpi;
        }
        /// <summary>
        /// Shared by both Store methods so position and layout for one device land in the same
        /// entry; null for an empty name makes both callers do nothing.
        /// </summary>
        static WindowPlacement GetOrCreatePlacement(string device)
        {
            if (string.IsNullOrEmpty(device)) return null;
            WindowPlacement p = FindPlacement(device);
            // A new device gets its entry appended at the end, behind any entries loaded from the
            // file.
            if (p == null) { p = new WindowPlacement { Device = device }; WindowPlacements.Add(p); }
            return p;
        }
        #endregion
        #region カスタム色
        public static void AddCustomColor(Color c)
        {
            // Alpha is dropped and digits are uppercase, so colors differing only in alpha map to
            // the same entry.
            string hex = ColorToHex(c);
            // Removing any existing copy first turns a re-add into a move to the front; the match
            // ignores case because Load takes stored strings as written.
            CustomColors.RemoveAll(h => string.Equals(h, hex, StringComparison.OrdinalIgnoreCase));
            CustomColors.Insert(0, hex);
            // Example: with 16 entries and a new color the list grows to 17 and RemoveRange(16, 1)
            // drops the oldest; re-adding a color already present keeps the count at 16.
            if (CustomColors.Count > CustomColorSlots) CustomColors.RemoveRange(CustomColorSlots, CustomColors.Count - CustomColorSlots);
        }
        internal static string ColorToHex(Color c) { return string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B); }
        /// <summary>
        /// Parses #RRGGBB or RRGGBB into an opaque color and returns def for null, empty,
        /// wrong-length or non-hex input; for example "#FF8000" gives R 255, G 128, B 0.
        /// </summary>
        internal static Color ParseColorOr(string hex, Color def)
        {
            if (string.IsNullOrEmpty(hex)) return def;
            // TrimStart removes every leading '#', so "##FF8000" still parses.
            hex = hex.TrimStart('#');
            if (hex.Length != 6) return def;
            try
            {
                // Convert.ToInt32 with base 16 throws FormatException on non-hex characters, and
                // the catch turns that into def.
                return Color.FromArgb(Convert.ToInt32(hex.Substring(0, 2), 16), Convert.ToInt32(hex.Substring(2, 2), 16), Convert.ToInt32(hex.Substring(4, 2), 16));
            }
            catch { return def; }
        }
        #endregion
        #region 履歴
        /// <summary>
        /// テキストフォルダの履歴(新しい順・重複なし・空欄無し)
        /// </summary>
        public static void AddFolderHistory(string folder)
        {
            // Null or empty paths are ignored, so this call never clears LastFolder.
            if (string.IsNullOrEmpty(folder)) return;
            // Remove then Insert moves an existing entry to the front; List.Remove compares
            // case-sensitively, so the same folder in different letter case stays a separate
            // entry.
            FolderHistory.Remove(folder);
            FolderHistory.Insert(0, folder);
            // Example: with 20 entries and a new folder the count reaches 21 and the entry at
            // index 20, the oldest, is dropped.
            if (FolderHistory.Count > HistoryMax) FolderHistory.RemoveRange(HistoryMax, FolderHistory.Count - HistoryMax);
            LastFolder = folder;
        }
        #endregion
        #region 永続化
        /// <summary>
        /// Each property is read from its element by name, so element order in the file does not
        /// matter, but assignment order does: the MmrExePath migration, the AddTimestamp rule and
        /// the LastFolder insertion each depend on values read before them.
        /// </summary>
        public static void Load()
        {
            try
            {
                // This is decided before parsing, so a file that exists but fails to load still
                // counts as not first run.
                IsFirstRun = !File.Exists(SettingsPath);
                if (IsFirstRun) return;   // 初回起動: 既定値のまま
                // XDocument.Load throws on malformed XML, which reaches the catch below with every
                // property still at its previous value.
                XElement root = XDocument.Load(SettingsPath).Root;
                if (root == null) return;
                // Explicit casts of XElement to bool? or int? give null for a missing element, so
                // ?? supplies the default; text that is not a valid value throws FormatException,
                // and after the catch, properties assigned before that point hold new values while
                // later ones keep their previous values.
                WindowMaximized = (bool?)root.Element("WindowMaximized") ?? false;
                ThumbnailSize = (int?)root.Element("ThumbnailSize") ?? DefaultThumbnailSize;
                ShowThumbnailPanel = (bool?)root.Element("ShowThumbnailPanel") ?? true;
                XElement rEl = root.Element("SplitterRatioMain"); double r;
                if (rEl != null && double.TryParse((string)rEl, NumberStyles.Any, CultureInfo.InvariantCulture, out r)) SplitterRatioMain = r;
                RightPanelWidth = (int?)root.Element("RightPanelWidth") ?? DefaultRightPanelWidth;
                UiFollowDpi = (bool?)root.Element("UiFollowDpi") ?? true;
                UiScalePercent = (int?)root.Element("UiScalePercent") ?? 100;

                // Cleared first so a repeated Load does not duplicate entries.
                WindowPlacements.Clear();
                LastWindowDevice = (string)root.Element("LastWindowDevice") ?? "";
                // 画面(デバイス)ごとの配置(モニタ構成ごとに別の大きさ・分割比・位置を保つ)
                XElement wps = root.Element("WindowPlacements");
                if (wps != null)
                {
                    foreach (XElement w in wps.Elements("Win"))
                    {
                        string dev = (string)w.Attribute("Device");
                        // An entry without a Device attribute cannot be found by FindPlacement, so
                        // it is skipped.
                        if (string.IsNullOrEmpty(dev)) continue;
                        string ratioText = (string)w.Element("SplitterRatioMain"); double ratio = 0;
                        // ratio stays 0 when the element is missing, and TryParse sets it to 0 on
                        // failure, so an unreadable ratio is stored as 0.
                        if (!string.IsNullOrEmpty(ratioText)) double.TryParse(ratioText, NumberStyles.Any, CultureInfo.InvariantCulture, out ratio);
                        // Missing per-device panel width, thumbnail size and UI scale are stored
                        // as 0, unlike the global fallbacks; entries whose names differ only in
                        // case are all added, and FindPlacement returns the first of them.
                        WindowPlacements.Add(new WindowPlacement
                        {
                            Device = dev,
                            Location = new Point((int?)w.Element("X") ?? 100, (int?)w.Element("Y") ?? 100),
                            Size = new Size((int?)w.Element("W") ?? 1280, (int?)w.Element("H") ?? 800),
                            Maximized = (bool?)w.Element("Maximized") ?? false,
                            RightPanelWidth = (int?)w.Element("RightPanelWidth") ?? 0,
                            SplitterRatioMain = ratio,
                            ThumbnailSize = (int?)w.Element("ThumbnailSize") ?? 0,
                            ShowThumbnailPanel = (bool?)w.Element("ShowThumbnailPanel") ?? true,
                            UiScalePercent = (int?)w.Element("UiScalePercent") ?? 0,
                            UiFollowDpi = (bool?)w.Element("UiFollowDpi") ?? true
                        });
                    }
                }
                XElement wl = root.Element("WindowLocation");
                if (wl != null) WindowLocation = new Point((int?)wl.Element("X") ?? 100, (int?)wl.Element("Y") ?? 100);
                XElement ws = root.Element("WindowSize");
                if (ws != null) WindowSize = new Size((int?)ws.Element("W") ?? 1280, (int?)ws.Element("H") ?? 800);
                LastFolder = (string)root.Element("LastFolder") ?? "";
                ImageBaseFolder = (string)root.Element("ImageBaseFolder") ?? "";
                GenCount = (int?)root.Element("GenCount") ?? 3;
                ShortcutAddBubble = (string)root.Element("ShortcutAddBubble") ?? "Ctrl+F";
                ShortcutAddStamp = (string)root.Element("ShortcutAddStamp") ?? "Ctrl+P";
                ShortcutAddMaterial = (string)root.Element("ShortcutAddMaterial") ?? "Ctrl+M";
                ShortcutAddTag = (string)root.Element("ShortcutAddTag") ?? "Ctrl+T";
                XElement hwsEl = root.Element("HelpWindowSizeLogical");
                // A missing W or H reads as 0, the same zero size as the Size.Empty default.
                if (hwsEl != null) HelpWindowSize = new Size((int?)hwsEl.Element("W") ?? 0, (int?)hwsEl.Element("H") ?? 0);
                XElement fdsEl = root.Element("FolderDialogSizeLogical");
                if (fdsEl != null) FolderDialogSize = new Size((int?)fdsEl.Element("W") ?? 0, (int?)fdsEl.Element("H") ?? 0);
                MmrExePath = (string)root.Element("MmrExePath") ?? "";
                CheckUpdateOnStartup = (bool?)root.Element("CheckUpdateOnStartup") ?? false;
                MaterialFolder = (string)root.Element("MaterialFolder") ?? "";
                MaterialIncludeSubfolders = (bool?)root.Element("MaterialIncludeSubfolders") ?? true;
                MaterialSubFolder = (string)root.Element("MaterialSubFolder") ?? "";
                MaterialImportSourceFolder = (string)root.Element("MaterialImportSourceFolder") ?? "";
                MaterialNewFolderSibling = (bool?)root.Element("MaterialNewFolderSibling") ?? false;
                MaterialSizePercent = (int?)root.Element("MaterialSizePercent") ?? 20;
                MaterialColor = ParseColorOr((string)root.Element("MaterialColor"), Color.Black);
                MaterialOutline = (bool?)root.Element("MaterialOutline") ?? false;
                MaterialOutlineColor = ParseColorOr((string)root.Element("MaterialOutlineColor"), Color.White);
                MaterialOutlineWidth = (int?)root.Element("MaterialOutlineWidth") ?? 8;
                MaterialWobble = (int?)root.Element("MaterialWobble") ?? 0;
                MaterialTiltRandom = (int?)root.Element("MaterialTiltRandom") ?? 0;
                MaterialSizeRandom = (int?)root.Element("MaterialSizeRandom") ?? 0;
                MaterialRotation = (int?)root.Element("MaterialRotation") ?? 0;
                // 旧設定: MaterialSortMode が無ければ MaterialSortRecent(最近使った順)から引き継ぐ
                int? sortMode = (int?)root.Element("MaterialSortMode");
                // Example: with no MaterialSortMode and MaterialSortRecent true the value is 2; a
                // stored 5 is clamped to 2 and a stored -1 to 0.
                int sortValue = sortMode ?? (((bool?)root.Element("MaterialSortRecent") ?? false) ? 2 : 0);
                MaterialSortMode = Math.Max(0, Math.Min(2, sortValue));
                // Example: 30 reads as 48, 250 as 200, and a missing element as 84.
                MaterialThumbSize = Math.Max(48, Math.Min(200, (int?)root.Element("MaterialThumbSize") ?? 84));
                // 吹き出し付き素材: セリフ位置の微調整(原寸基準のピクセル)
                MaterialBubbleEnabled = (bool?)root.Element("MaterialBubbleEnabled") ?? false;
                MaterialBubbleTemplate = (string)root.Element("MaterialBubbleTemplate") ?? "";
                // Both pads are clamped to -50..200, so a stored 300 reads as 200 and -80 as -50.
                MaterialBubblePadX = Math.Max(-50, Math.Min(200, (int?)root.Element("MaterialBubblePadX") ?? 0));
                MaterialBubblePadY = Math.Max(-50, Math.Min(200, (int?)root.Element("MaterialBubblePadY") ?? 0));
                StampColor = ParseColorOr((string)root.Element("StampColor"), Color.FromArgb(0xF5, 0xC4, 0x00));
                XElement xa = root.Element("ExternalApps");
                if (xa != null)
                {
                    int ai = 0;
                    foreach (XElement xai in xa.Elements("App"))
                    {
                        // Extra App elements past the array length are ignored; with fewer
                        // elements the remaining slots keep their earlier values.
                        if (ai >= ExternalApps.Length) break;
                        ExternalApps[ai].Name = (string)xai.Element("Name") ?? "";
                        ExternalApps[ai].Path = (string)xai.Element("Path") ?? "";
                        ExternalApps[ai].Color = ParseColorOr((string)xai.Element("Color"), ExternalApp.DefaultColor);
                        ai++;
                    }
                }
                // 旧版: MmrExePath だけの時代からの移行(スロット1が空なら引き継ぐ)
                if (!string.IsNullOrEmpty(MmrExePath) && string.IsNullOrEmpty(ExternalApps[0].Path)) { ExternalApps[0].Path = MmrExePath; ExternalApps[0].Name = "MMR"; }
                WorkFolder = (string)root.Element("WorkFolder") ?? "";
                BackupOverwritten = (bool?)root.Element("BackupOverwritten") ?? false;
                BackupFolder = (string)root.Element("BackupFolder") ?? "";
                XElement ff = root.Element("FavoriteFonts");
                if (ff != null)
                {
                    List<string> lst = ff.Elements("Font").Select(el => (string)el).Where(s => !string.IsNullOrEmpty(s)).ToList();
                    // 旧設定: "BIZ UDMincho" は "BIZ UDMincho Medium" へ置き換える
                    for (int ffi = 0; ffi < lst.Count; ffi++) if (lst[ffi] == "BIZ UDMincho") lst[ffi] = "BIZ UDMincho Medium";
                    // Distinct runs after the rename, so a list holding both the old and the new
                    // name keeps one copy; an empty result leaves the current FavoriteFonts in
                    // place.
                    lst = lst.Distinct().ToList();
                    if (lst.Count > 0) FavoriteFonts = lst;
                }
                XElement ccx = root.Element("CustomColors");
                // An empty CustomColors element gives an empty list, replacing the current colors.
                if (ccx != null) CustomColors = ccx.Elements("Color").Select(el => (string)el).Where(s => !string.IsNullOrEmpty(s)).Take(CustomColorSlots).ToList();
                SaveFormat = (string)root.Element("SaveFormat") ?? "png";
                SaveQuality = (int?)root.Element("SaveQuality") ?? 90;
                AutoSave = (bool?)root.Element("AutoSave") ?? false;
                SmmAutoSave = (int?)root.Element("SmmAutoSave") ?? 0;
                // Enum.TryParse returns false for a missing element or an unknown name, leaving
                // the current mode; numeric text such as "1" is also accepted.
                SaveDestMode dm; if (Enum.TryParse((string)root.Element("SaveDest"), out dm)) SaveDest = dm;
                SaveNameMode nm; if (Enum.TryParse((string)root.Element("SaveName"), out nm)) SaveName = nm;
                // SaveName is parsed first, so the older AddTimestamp flag only turns SameName
                // into Timestamp and never overrides AppendSuffix or Timestamp.
                bool ts = (bool?)root.Element("AddTimestamp") ?? false; if (ts && SaveName == SaveNameMode.SameName) SaveName = SaveNameMode.Timestamp;
                FolderSuffix = (string)root.Element("FolderSuffix") ?? "_serif";
                SubFolderSuffix = (string)root.Element("SubFolderSuffix") ?? "";
                FileSuffix = (string)root.Element("FileSuffix") ?? "_serif";
                LastBubble = BubbleXml.Read(root.Element("LastBubble"));
                FolderHistory.Clear();
                XElement fx = root.Element("FolderHistory");
                // Only folders that still exist on disk are restored, in stored order, which Save
                // writes newest first.
                if (fx != null) foreach (XElement fei in fx.Elements("Folder")) { string f = (string)fei; if (!string.IsNullOrEmpty(f) && Directory.Exists(f)) FolderHistory.Add(f); }
                // LastFolder goes back to the front even if it no longer exists, since only the
                // history entries are checked with Directory.Exists.
                if (!string.IsNullOrEmpty(LastFolder) && !FolderHistory.Contains(LastFolder)) FolderHistory.Insert(0, LastFolder);
            }
            // 読めなかった設定ファイルは、次の保存で上書きされる前に backup フォルダへ退避しておく
            catch { DataBackup.Run(out _, out _); }
        }
        /// <summary>
        /// Writes each property under the element name Load reads, in matching formats:
        /// invariant-culture doubles, #RRGGBB colors, enum member names, and bools and ints through
        /// XElement's XML formatting, which the casts in Load read back.
        /// </summary>
        public static void Save()
        {
            try
            {
                // The whole document is built in memory before doc.Save, so an exception while
                // building leaves the file on disk untouched.
                XDocument doc = new XDocument(
                    new XElement("Settings",
                        new XElement("WindowMaximized", WindowMaximized),
                        new XElement("SplitterRatioMain", SplitterRatioMain.ToString(CultureInfo.InvariantCulture)),
                        new XElement("RightPanelWidth", RightPanelWidth),
                        new XElement("ThumbnailSize", ThumbnailSize),
                        new XElement("ShowThumbnailPanel", ShowThumbnailPanel),
                        new XElement("WindowLocation", new XElement("X", WindowLocation.X), new XElement("Y", WindowLocation.Y)),
                        new XElement("WindowSize", new XElement("W", WindowSize.Width), new XElement("H", WindowSize.Height)),
                        new XElement("UiFollowDpi", UiFollowDpi),
                        new XElement("UiScalePercent", UiScalePercent),
                        new XElement("LastWindowDevice", LastWindowDevice ?? ""),
                        new XElement("WindowPlacements", WindowPlacements.Select(w => new XElement("Win",
                            new XAttribute("Device", w.Device ?? ""),
                            new XElement("X", w.Location.X), new XElement("Y", w.Location.Y),
                            new XElement("W", w.Size.Width), new XElement("H", w.Size.Height),
                            new XElement("Maximized", w.Maximized),
                            new XElement("RightPanelWidth", w.RightPanelWidth),
                            new XElement("SplitterRatioMain", w.SplitterRatioMain.ToString(CultureInfo.InvariantCulture)),
                            new XElement("ThumbnailSize", w.ThumbnailSize),
                            new XElement("ShowThumbnailPanel", w.ShowThumbnailPanel),
                            new XElement("UiScalePercent", w.UiScalePercent),
                            new XElement("UiFollowDpi", w.UiFollowDpi)))),
                        new XElement("LastFolder", LastFolder),
                        new XElement("ImageBaseFolder", ImageBaseFolder ?? ""),
                        new XElement("GenCount", GenCount),
                        new XElement("ShortcutAddBubble", ShortcutAddBubble ?? ""),
                        new XElement("ShortcutAddStamp", ShortcutAddStamp ?? ""),
                        new XElement("ShortcutAddMaterial", ShortcutAddMaterial ?? ""),
                        new XElement("ShortcutAddTag", ShortcutAddTag ?? ""),
                        new XElement("HelpWindowSizeLogical", new XElement("W", HelpWindowSize.Width), new XElement("H", HelpWindowSize.Height)),
                        new XElement("FolderDialogSizeLogical", new XElement("W", FolderDialogSize.Width), new XElement("H", FolderDialogSize.Height)),
                        new XElement("MaterialFolder", MaterialFolder ?? ""),
                        new XElement("MaterialIncludeSubfolders", MaterialIncludeSubfolders),
                        new XElement("MaterialSubFolder", MaterialSubFolder ?? ""),
                        new XElement("MaterialImportSourceFolder", MaterialImportSourceFolder ?? ""),
                        new XElement("MaterialNewFolderSibling", MaterialNewFolderSibling),
                        new XElement("MaterialSizePercent", MaterialSizePercent),
                        new XElement("MaterialColor", ColorToHex(MaterialColor)),
                        new XElement("MaterialOutline", MaterialOutline),
                        new XElement("MaterialOutlineColor", ColorToHex(MaterialOutlineColor)),
                        new XElement("MaterialOutlineWidth", MaterialOutlineWidth),
                        new XElement("MaterialWobble", MaterialWobble),
                        new XElement("MaterialTiltRandom", MaterialTiltRandom),
                        new XElement("MaterialSizeRandom", MaterialSizeRandom),
                        new XElement("MaterialRotation", MaterialRotation),
                        new XElement("MaterialSortMode", MaterialSortMode),
                        new XElement("MaterialThumbSize", MaterialThumbSize),
                        new XElement("MaterialBubbleEnabled", MaterialBubbleEnabled),
                        new XElement("MaterialBubbleTemplate", MaterialBubbleTemplate ?? ""),
                        new XElement("MaterialBubblePadX", MaterialBubblePadX),
                        new XElement("MaterialBubblePadY", MaterialBubblePadY),
                        new XElement("StampColor", ColorToHex(StampColor)),
                        new XElement("ExternalApps", ExternalApps.Select(a => new XElement("App",
                            new XElement("Name", a.Name ?? ""), new XElement("Path", a.Path ?? ""), new XElement("Color", ColorToHex(a.Color))))),
                        new XElement("CheckUpdateOnStartup", CheckUpdateOnStartup),
                        new XElement("WorkFolder", WorkFolder),
                        new XElement("BackupOverwritten", BackupOverwritten),
                        new XElement("BackupFolder", BackupFolder),
                        new XElement("FavoriteFonts", FavoriteFonts.Select(f => new XElement("Font", f))),
                        new XElement("CustomColors", CustomColors.Select(h => new XElement("Color", h))),
                        new XElement("SaveFormat", SaveFormat),
                        new XElement("SaveQuality", SaveQuality),
                        new XElement("AutoSave", AutoSave),
                        new XElement("SmmAutoSave", SmmAutoSave),
                        new XElement("SaveDest", SaveDest.ToString()),
                        new XElement("SaveName", SaveName.ToString()),
                        new XElement("FolderSuffix", FolderSuffix),
                        new XElement("SubFolderSuffix", SubFolderSuffix),
                        new XElement("FileSuffix", FileSuffix),
                        new XElement("LastBubble", BubbleXml.Write(LastBubble)),
                        new XElement("FolderHistory", FolderHistory.Select(f => new XElement("Folder", f)))
                    ));
                // Any failure is swallowed by the empty catch, so callers get no signal that
                // settings were not written.
                doc.Save(SettingsPath);
            }
            catch { }
        }
        #endregion
    }
}
