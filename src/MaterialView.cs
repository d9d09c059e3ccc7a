/*
 * Converts between control coordinates and image pixels for an image shown with zoom and pan. The
 * on-screen frame Rect is derived from FitScale times Zoom, centred in ClientSize and shifted by
 * PanX and PanY; both conversions go through it. ZoomAt and Pan change the view and then call
 * Clamp so part of the image stays on screen. ClientSize and ImageSize have to be set before any
 * of it gives useful values.
 */
using System;
using System.Drawing;

namespace RallaDor
{
    /// <summary>表示座標⇔画像座標の変換とズーム。</summary>
    public class MaterialView
    {
        public const float ZoomMin = 0.2f, ZoomMax = 12f;

        /// <summary>中央に置く時の表示位置のずれ。既定は全面表示の値である 0。</summary>
        public float PanX, PanY;

        /// <summary>全面表示に対する倍率。</summary>
        public float Zoom = 1f;
        /// <summary>描く先の大きさ。</summary>
        public Size ClientSize;
        public Size ImageSize;

        /// <summary>全面表示にするズーム。画像が入る最大の倍率。</summary>
        public float FitScale
        {
            get
            {
                // An empty image size gives 1 to avoid dividing by zero.
                if (ImageSize.Width <= 0 || ImageSize.Height <= 0) return 1f;
                // The smaller ratio lets the whole image fit; e.g. client 800x600 and image
                // 400x400 gives 1.5.
                return Math.Min((float)ClientSize.Width / ImageSize.Width,
                                (float)ClientSize.Height / ImageSize.Height);
            }
        }

        /// <summary>画像を表示する枠（表示座標）。</summary>
        public RectangleF Rect
        {
            get
            {
                float s = FitScale * Zoom;
                float w = ImageSize.Width * s, h = ImageSize.Height * s;
                // Centred in the client area, then moved by the pan offset.
                return new RectangleF((ClientSize.Width - w) / 2f + PanX,
                                      (ClientSize.Height - h) / 2f + PanY, w, h);
            }
        }

        public PointF ToImage(PointF client)
        {
            var r = Rect;
            // A zero-size frame gives the origin instead of dividing by zero.
            if (r.Width <= 0 || r.Height <= 0) return PointF.Empty;
            return new PointF((client.X - r.X) / r.Width * ImageSize.Width,
                              (client.Y - r.Y) / r.Height * ImageSize.Height);
        }

        public PointF ToClient(PointF image)
        {
            var r = Rect;
            if (ImageSize.Width <= 0 || ImageSize.Height <= 0) return PointF.Empty;
            return new PointF(r.X + image.X / ImageSize.Width * r.Width,
                              r.Y + image.Y / ImageSize.Height * r.Height);
        }

        /// <summary>指した点を中心にズームする。client はコントロール内の座標。</summary>
        public bool ZoomAt(PointF client, bool zoomIn)
        {
            // Each step changes zoom by 15%, clamped to ZoomMin–ZoomMax; a step that changes
            // nothing returns false.
            float factor = zoomIn ? 1.15f : 1f / 1.15f;
            float next = Math.Max(ZoomMin, Math.Min(ZoomMax, Zoom * factor));
            if (next == Zoom) return false;
            // The image point under the cursor is remembered and the pan is shifted so it maps
            // back to the same client point after zooming.
            PointF before = ToImage(client);
            Zoom = next;
            PointF after = ToClient(before);
            PanX += client.X - after.X;
            PanY += client.Y - after.Y;
            Clamp();
            return true;
        }

        public void Pan(float dx, float dy)
        {
            PanX += dx;
            PanY += dy;
            Clamp();
        }

        /// <summary>画像を表示先から離さない。見えている端を 60px 残す。</summary>
        public void Clamp()
        {
            var r = Rect;
            // At least 60 px of the image stays inside the client; e.g. width 500 at x = -480 is
            // moved to -440, adding 40 to PanX.
            float minX = Math.Min(Math.Max(r.X, -r.Width + 60), ClientSize.Width - 60);
            float minY = Math.Min(Math.Max(r.Y, -r.Height + 60), ClientSize.Height - 60);
            PanX += minX - r.X;
            PanY += minY - r.Y;
        }

        public void Reset()
        {
            // Returns to the fitted, centred view.
            Zoom = 1f;
            PanX = PanY = 0;
        }
    }
}
