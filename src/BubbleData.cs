/*
 * Models one bubble, stamp or material item as a single mutable property bag whose Type string
 * picks the kind, and converts its styling to and from XML child elements. BubbleXml.Write emits
 * one element per style property, with colors as "#RRGGBB" text and floats in invariant culture.
 * Read builds a fresh BubbleData and, for each element, falls back to the class default through
 * the Str, Int, Bool, Flt and Col helpers. Position, size, tail tip, Type, material, stamp
 * properties and Text are not part of the XML. A Read result therefore keeps their defaults,
 * except Text, which becomes empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Xml.Linq;

namespace RallaDor
{
    /// <summary>
    /// 吹き出し / 漫符を同一クラスで表現。Type フィールドで区別する。
    /// </summary>
    public class BubbleData
    {
        /// <summary>
        /// The three Is* properties compare Type by exact, case-sensitive equality, so any other
        /// value, such as "Bubble", makes all three false.
        /// </summary>
        public string Type { get; set; } = "bubble";
        public bool IsBubble => Type == "bubble";
        public bool IsStamp => Type == "stamp";
        public bool IsMaterial => Type == "material";

        public string MaterialPath { get; set; } = "";
        public Color MaterialColor { get; set; } = Color.Black;
        public Color MaterialOutlineColor { get; set; } = Color.White;
        public int MaterialOutlineWidth { get; set; } = 8;
        /// <summary>
        /// HasMaterial needs both Type "bubble" and a non-empty MaterialPath, so a path set on a
        /// stamp or material item still leaves it false.
        /// </summary>
        public bool HasMaterial => IsBubble && !string.IsNullOrEmpty(MaterialPath);
        public int MaterialPadX { get; set; }
        public int MaterialPadY { get; set; }
        public bool MaterialOutlineEnabled { get; set; }
        public int MaterialRotation { get; set; }
        public int MaterialWobble { get; set; }

        // バウンディングボックス (キャンバス座標の左上基点)
        public int X { get; set; }
        public int Y { get; set; }
        public int W { get; set; }
        public int H { get; set; }

        public string Shape { get; set; } = "ellipse";
        public bool TailEnabled { get; set; } = true;
        public Point TailTip { get; set; }              // キャンバス座標
        public int TailWidth { get; set; } = 15;
        public string TailType { get; set; } = "normal";
        public Color FillColor { get; set; } = Color.White;
        public int FillOpacity { get; set; } = 100;     // 0-100
        public Color StrokeColor { get; set; } = Color.Black;
        public int StrokeWidth { get; set; } = 3;
        public bool StrokeOutlineEnabled { get; set; }
        public Color StrokeOutlineColor { get; set; } = Color.White;
        public int StrokeOutlineWidth { get; set; } = 4;
        public int Rotation { get; set; }               // 度
        public int Seed { get; set; }
        public bool HandDrawn { get; set; }
        public int HandDrawnAmount { get; set; } = 30;
        public int SpikeDepth { get; set; } = 30;
        public int BurstAngular { get; set; } = 50;
        public int BurstSpikeLen { get; set; } = 35;
        public int BurstSpikeCount { get; set; }
        public bool BurstSymmetric { get; set; }
        public bool BurstCornerCusp { get; set; } = true;

        public string Text { get; set; } = "セリフ";
        public string FontFamily { get; set; } = "Yu Gothic";
        public string TextDirection { get; set; } = "vertical"; // "vertical" | "horizontal"
        public string VerticalAlign { get; set; } = "top";      // "top"|"middle"|"bottom"
        public string HorizontalAlign { get; set; } = "center"; // "left"|"center"|"right"
        public int FontSize { get; set; } = 35;
        public Color TextColor { get; set; } = Color.Black;
        public Color OutlineColor { get; set; } = Color.White;
        public int OutlineWidth { get; set; } = 3;
        public bool OutlineEnabled { get; set; } = true;
        public float CharSpacingV { get; set; } = 1.4f;
        public float CharSpacingH { get; set; } = 1.35f;
        public float LineSpacingV { get; set; } = 1.2f;
        public bool CenterText { get; set; } = true;
        public bool AutoFitText { get; set; } = true;
        public float PadX { get; set; } = 0.06f;
        public float PadY { get; set; } = 0.06f;

        // --- 漫符用 ---
        public string StampChar { get; set; } = "★";
        public Color StampColor { get; set; } = Color.FromArgb(245, 196, 0);
        public int StampSize { get; set; } = 80;

        /// <summary>
        /// A shallow copy is enough for an independent clone here because every property is a
        /// string, number, bool, Color or Point, so nothing the copy holds can be mutated through
        /// the original.
        /// </summary>
        public BubbleData Clone() => (BubbleData)MemberwiseClone();

        /// <summary>
        /// A new Rectangle is built from X, Y, W and H on every read, so changing the returned
        /// value does not move the bubble.
        /// </summary>
        public Rectangle Rect => new Rectangle(X, Y, W, H);

        /// <summary>しっぽ先端。未設定なら吹き出しの左下寄りの既定位置。</summary>
        public Point GetTailTip() => TailTip != Point.Empty ? TailTip : new Point(X - W / 5, Y + H + H / 10);
    }

    /// <summary>
    /// BubbleData と XElement の相互変換。Text は扱わない。
    /// </summary>
    public static class BubbleXml
    {
        public static IEnumerable<XElement> Write(BubbleData b)
        {
            // Read looks each element up by name, so the order here does not matter when reading
            // back. Colors go through Hex, which keeps only R, G and B, so alpha is not stored and
            // Col returns colors as opaque. Floats use InvariantCulture so that 1.4f is always
            // written "1.4" and never "1,4", whatever the current culture.
            return new[]
            {
                new XElement("Shape", b.Shape),
                new XElement("TailEnabled", b.TailEnabled),
                new XElement("TailWidth", b.TailWidth),
                new XElement("TailType", b.TailType),
                new XElement("FillColor", Hex(b.FillColor)),
                new XElement("FillOpacity", b.FillOpacity),
                new XElement("StrokeColor", Hex(b.StrokeColor)),
                new XElement("StrokeWidth", b.StrokeWidth),
                new XElement("StrokeOutlineEnabled", b.StrokeOutlineEnabled),
                new XElement("StrokeOutlineColor", Hex(b.StrokeOutlineColor)),
                new XElement("StrokeOutlineWidth", b.StrokeOutlineWidth),
                new XElement("Rotation", b.Rotation),
                new XElement("HandDrawn", b.HandDrawn),
                new XElement("HandDrawnAmount", b.HandDrawnAmount),
                new XElement("SpikeDepth", b.SpikeDepth),
                new XElement("BurstAngular", b.BurstAngular),
                new XElement("BurstSpikeLen", b.BurstSpikeLen),
                new XElement("BurstSpikeCount", b.BurstSpikeCount),
                new XElement("BurstSymmetric", b.BurstSymmetric),
                new XElement("BurstCornerCusp", b.BurstCornerCusp),
                new XElement("FontFamily", b.FontFamily),
                new XElement("TextDirection", b.TextDirection),
                new XElement("VerticalAlign", b.VerticalAlign),
                new XElement("HorizontalAlign", b.HorizontalAlign),
                new XElement("CenterText", b.CenterText),
                new XElement("AutoFitText", b.AutoFitText),
                new XElement("FontSize", b.FontSize),
                new XElement("TextColor", Hex(b.TextColor)),
                new XElement("OutlineColor", Hex(b.OutlineColor)),
                new XElement("OutlineWidth", b.OutlineWidth),
                new XElement("OutlineEnabled", b.OutlineEnabled),
                new XElement("CharSpacingV", b.CharSpacingV.ToString(CultureInfo.InvariantCulture)),
                new XElement("CharSpacingH", b.CharSpacingH.ToString(CultureInfo.InvariantCulture)),
                new XElement("LineSpacingV", b.LineSpacingV.ToString(CultureInfo.InvariantCulture)),
                new XElement("PadX", b.PadX.ToString(CultureInfo.InvariantCulture)),
                new XElement("PadY", b.PadY.ToString(CultureInfo.InvariantCulture)),
            };
        }

        public static BubbleData Read(XElement el)
        {
            // This default-constructed instance is only the source of the fallback value for each
            // property read below.
            var b = new BubbleData();
            // A null element returns the defaults untouched, including the default Text. A
            // non-null element yields Text "", because the initializer below assigns it
            // explicitly.
            if (el == null) return b;
            // Each property comes from the child element of the same name, and an absent element
            // gives the value held in b. Any property not listed, such as X, Y, W, H, TailTip or
            // Type, keeps its class default.
            return new BubbleData
            {
                Shape = Str(el, "Shape", b.Shape), TailEnabled = Bool(el, "TailEnabled", b.TailEnabled),
                TailWidth = Int(el, "TailWidth", b.TailWidth), TailType = Str(el, "TailType", b.TailType),
                FillColor = Col(el, "FillColor", b.FillColor), FillOpacity = Int(el, "FillOpacity", b.FillOpacity),
                StrokeColor = Col(el, "StrokeColor", b.StrokeColor), StrokeWidth = Int(el, "StrokeWidth", b.StrokeWidth),
                StrokeOutlineEnabled = Bool(el, "StrokeOutlineEnabled", b.StrokeOutlineEnabled),
                StrokeOutlineColor = Col(el, "StrokeOutlineColor", b.StrokeOutlineColor),
                StrokeOutlineWidth = Int(el, "StrokeOutlineWidth", b.StrokeOutlineWidth),
                Rotation = Int(el, "Rotation", b.Rotation), HandDrawn = Bool(el, "HandDrawn", b.HandDrawn),
                HandDrawnAmount = Int(el, "HandDrawnAmount", b.HandDrawnAmount),
                SpikeDepth = Int(el, "SpikeDepth", b.SpikeDepth), BurstAngular = Int(el, "BurstAngular", b.BurstAngular),
                BurstSpikeLen = Int(el, "BurstSpikeLen", b.BurstSpikeLen),
                BurstSpikeCount = Int(el, "BurstSpikeCount", b.BurstSpikeCount),
                BurstSymmetric = Bool(el, "BurstSymmetric", b.BurstSymmetric),
                BurstCornerCusp = Bool(el, "BurstCornerCusp", b.BurstCornerCusp),
                FontFamily = Str(el, "FontFamily", b.FontFamily), TextDirection = Str(el, "TextDirection", b.TextDirection),
                VerticalAlign = Str(el, "VerticalAlign", b.VerticalAlign), HorizontalAlign = Str(el, "HorizontalAlign", b.HorizontalAlign),
                CenterText = Bool(el, "CenterText", b.CenterText), AutoFitText = Bool(el, "AutoFitText", b.AutoFitText),
                FontSize = Int(el, "FontSize", b.FontSize), TextColor = Col(el, "TextColor", b.TextColor),
                OutlineColor = Col(el, "OutlineColor", b.OutlineColor), OutlineWidth = Int(el, "OutlineWidth", b.OutlineWidth),
                OutlineEnabled = Bool(el, "OutlineEnabled", b.OutlineEnabled),
                CharSpacingV = Flt(el, "CharSpacingV", b.CharSpacingV), CharSpacingH = Flt(el, "CharSpacingH", b.CharSpacingH),
                LineSpacingV = Flt(el, "LineSpacingV", b.LineSpacingV),
                PadX = Flt(el, "PadX", b.PadX), PadY = Flt(el, "PadY", b.PadY), Text = "",
            };
        }

        /// <summary>
        /// A missing element and an empty one are both treated as absent, so an empty string stored
        /// in the XML reads back as def.
        /// </summary>
        private static string Str(XElement el, string name, string def) { var v = (string)el.Element(name); return string.IsNullOrEmpty(v) ? def : v; }
        /// <summary>
        /// The int? conversion of XElement gives null only for a missing element, which then falls
        /// back to def. A present element with non-numeric text throws FormatException, unlike Flt
        /// and Col, which fall back.
        /// </summary>
        private static int Int(XElement el, string name, int def) { return (int?)el.Element(name) ?? def; }
        /// <summary>
        /// As with Int, only a missing element falls back to def. XmlConvert accepts true/false or
        /// 1/0, and other text throws FormatException.
        /// </summary>
        private static bool Bool(XElement el, string name, bool def) { return (bool?)el.Element(name) ?? def; }
        /// <summary>
        /// 小数は InvariantCulture で読む。解析できなければdefaultを使う。
        /// </summary>
        private static float Flt(XElement el, string name, float def)
        {
            float v;
            // A missing element gives a null string, so TryParse returns false and def is used.
            // NumberStyles.Any also lets surrounding spaces and exponent forms such as "1.4e0"
            // through.
            return float.TryParse((string)el.Element(name), NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        /// <summary>"#RRGGBB" 形式の色を読む。読めなければdefaultを使う。</summary>
        private static Color Col(XElement el, string name, Color def)
        {
            var v = (string)el.Element(name);
            if (string.IsNullOrEmpty(v)) return def;
            // TrimStart removes every leading '#', so "#FF8000", "FF8000" and "##FF8000" are all
            // read the same way.
            v = v.TrimStart('#');
            // Only exactly six hex digits are accepted, so shorthand such as "#F80" or an
            // eight-digit value returns def.
            if (v.Length != 6) return def;
            try
            {
                // Each two-digit pair is parsed as base 16, so "FF8000" gives R 255, G 128, B 0
                // with alpha 255. A non-hex pair makes Convert.ToInt32 throw, and the catch turns
                // that into def.
                return Color.FromArgb(Convert.ToInt32(v.Substring(0, 2), 16), Convert.ToInt32(v.Substring(2, 2), 16), Convert.ToInt32(v.Substring(4, 2), 16));
            }
            catch
            {
                return def;
            }
        }

        /// <summary>
        /// 色を XML にヘックス "#RRGGBB" で保存する。
        /// </summary>
        private static string Hex(Color c) { return string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B); }
    }
}
