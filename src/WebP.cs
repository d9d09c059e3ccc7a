/*
 * Encodes and decodes WebP images by calling libwebp's native functions directly, choosing the x64
 * or x86 library at each call from Environment.Is64BitProcess. Decode pins the input bytes, asks
 * libwebp for the image size, allocates a 32-bit ARGB Bitmap and has libwebp write pixels straight
 * into its locked memory. EncodeLossy locks the bitmap's pixels and lets libwebp compress them
 * into a buffer it allocates. It then copies that buffer into a managed array and frees the native
 * one. Save wraps EncodeLossy and writes the bytes to a file.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace RallaDor
{
    /// <summary>
    /// libwebp を直接 P/Invoke する WebP コーデック。
    /// プロセスの実行形式（x86/x64）に合わせて libwebp_x86.dll / libwebp_x64.dll を使い分ける。
    /// </summary>
    public sealed class WebP : IDisposable
    {
        /// <summary>
        /// Each set of imports below binds to one of these names, and a DLL is only loaded when one
        /// of its functions is first called.
        /// </summary>
        private const string DllX86 = "libwebp_x86.dll";
        private const string DllX64 = "libwebp_x64.dll";

        /// <summary>
        /// UIntPtr stands for the native size_t, whose width follows the process, so the same
        /// signature fits both builds.
        /// </summary>
        [DllImport(DllX64, CallingConvention = CallingConvention.Cdecl, EntryPoint = "WebPGetInfo")]
        private static extern int WebPGetInfo64(IntPtr data, UIntPtr dataSize, out int width, out int height);
        [DllImport(DllX64, CallingConvention = CallingConvention.Cdecl, EntryPoint = "WebPDecodeBGRAInto")]
        private static extern IntPtr WebPDecodeBGRAInto64(IntPtr data, UIntPtr dataSize, IntPtr outputBuffer, UIntPtr outputBufferSize, int outputStride);
        [DllImport(DllX64, CallingConvention = CallingConvention.Cdecl, EntryPoint = "WebPEncodeBGRA")]
        private static extern UIntPtr WebPEncodeBGRA64(IntPtr bgra, int width, int height, int stride, float qualityFactor, out IntPtr output);
        [DllImport(DllX64, CallingConvention = CallingConvention.Cdecl, EntryPoint = "WebPFree")]
        private static extern void WebPFree64(IntPtr pointer);

        [DllImport(DllX86, CallingConvention = CallingConvention.Cdecl, EntryPoint = "WebPGetInfo")]
        private static extern int WebPGetInfo32(IntPtr data, UIntPtr dataSize, out int width, out int height);
        [DllImport(DllX86, CallingConvention = CallingConvention.Cdecl, EntryPoint = "WebPDecodeBGRAInto")]
        private static extern IntPtr WebPDecodeBGRAInto32(IntPtr data, UIntPtr dataSize, IntPtr outputBuffer, UIntPtr outputBufferSize, int outputStride);
        [DllImport(DllX86, CallingConvention = CallingConvention.Cdecl, EntryPoint = "WebPEncodeBGRA")]
        private static extern UIntPtr WebPEncodeBGRA32(IntPtr bgra, int width, int height, int stride, float qualityFactor, out IntPtr output);
        [DllImport(DllX86, CallingConvention = CallingConvention.Cdecl, EntryPoint = "WebPFree")]
        private static extern void WebPFree32(IntPtr pointer);

        /// <summary>生の WebP バイト列を Bitmap にデコードする。失敗時は例外。</summary>
        public Bitmap Decode(byte[] rawWebP)
        {
            Bitmap bmp = null;
            BitmapData bd = null;
            // Pinning stops the garbage collector from moving the array while native code reads it
            // through the raw address.
            GCHandle hGc = GCHandle.Alloc(rawWebP, GCHandleType.Pinned);
            try
            {
                int w, h;
                if (Environment.Is64BitProcess)
                    WebPGetInfo64(hGc.AddrOfPinnedObject(), (UIntPtr)rawWebP.Length, out w, out h);
                else
                    WebPGetInfo32(hGc.AddrOfPinnedObject(), (UIntPtr)rawWebP.Length, out w, out h);

                // Format32bppArgb stores each pixel in memory as B, G, R, A bytes, the order
                // WebPDecodeBGRAInto writes, so no conversion is needed.
                bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                // This is the total buffer size in bytes. For example, a stride of 1600 and a height
                // of 900 gives 1,440,000.
                int bufferSize = bd.Stride * h;
                IntPtr res;
                if (Environment.Is64BitProcess)
                    res = WebPDecodeBGRAInto64(hGc.AddrOfPinnedObject(), (UIntPtr)rawWebP.Length, bd.Scan0, (UIntPtr)bufferSize, bd.Stride);
                else
                    res = WebPDecodeBGRAInto32(hGc.AddrOfPinnedObject(), (UIntPtr)rawWebP.Length, bd.Scan0, (UIntPtr)bufferSize, bd.Stride);
                // WebPDecodeBGRAInto returns null when it fails, for example when the bytes are
                // not WebP.
                if (res == IntPtr.Zero) throw new Exception("WebP decode failed.");
                // Clearing bd after unlocking keeps the catch block from unlocking the same data a
                // second time.
                bmp.UnlockBits(bd); bd = null;
                return bmp;
            }
            catch
            {
                // On failure the bitmap is unlocked and disposed before rethrowing, so the caller
                // never gets a half-built bitmap. The finally block releases the pin on both
                // paths.
                if (bd != null) bmp?.UnlockBits(bd);
                bmp?.Dispose();
                throw;
            }
            finally
            {
                hGc.Free();
            }
        }

        /// <summary>Bitmap を lossy WebP バイト列にエンコードする。失敗時は例外。</summary>
        public byte[] EncodeLossy(Bitmap bmp, int quality = 80)
        {
            BitmapData bd = null;
            try
            {
                // Locking as Format32bppArgb makes GDI+ hand over BGRA pixels even when the bitmap
                // uses another pixel format.
                bd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                IntPtr output;
                UIntPtr size;
                if (Environment.Is64BitProcess)
                    size = WebPEncodeBGRA64(bd.Scan0, bmp.Width, bmp.Height, bd.Stride, quality, out output);
                else
                    size = WebPEncodeBGRA32(bd.Scan0, bmp.Width, bmp.Height, bd.Stride, quality, out output);
                if (size == UIntPtr.Zero || output == IntPtr.Zero) throw new Exception("WebP encode failed.");
                byte[] result = new byte[(int)(uint)size];
                // The native buffer is copied into managed memory first and then released with the
                // WebPFree of the same library that allocated it.
                Marshal.Copy(output, result, 0, (int)(uint)size);
                if (Environment.Is64BitProcess) WebPFree64(output);
                else WebPFree32(output);
                return result;
            }
            finally
            {
                // Unlocking in finally releases the pixels even when encoding throws.
                if (bd != null) bmp.UnlockBits(bd);
            }
        }

        public void Save(Bitmap bmp, string path, int quality = 80)
        {
            // Encoding finishes in memory before anything is written, so a failed encode leaves
            // any existing file at path untouched.
            byte[] bytes = EncodeLossy(bmp, quality);
            File.WriteAllBytes(path, bytes);
        }

        /// <summary>
        /// Dispose has nothing to release, since every native buffer is freed inside the method
        /// that obtained it.
        /// </summary>
        public void Dispose() { }
    }
}
