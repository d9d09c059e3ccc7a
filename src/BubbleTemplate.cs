/*
 * Pairs a template name with a BubbleData holding its settings and an optional recorded size,
 * which counts only when both width and height are positive.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace RallaDor
{
    /// <summary>
    /// 吹き出しのひな形。名前と、吹き出し関連のパラメータ一式。
    /// </summary>
    public class BubbleTemplate
    {
        public string Name { get; set; } = "";
        public BubbleData Values { get; set; } = new BubbleData();
        /// <summary>記録した幅（0以下は記録なし）。</summary>
        public float SizeW { get; set; }
        /// <summary>記録した高さ（0以下は記録なし）。</summary>
        public float SizeH { get; set; }
        public bool HasSize => SizeW > 0f && SizeH > 0f;
    }
}
