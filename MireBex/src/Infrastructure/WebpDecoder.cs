/*
 * Decodes still WebP images through a native decoder library loaded from an x64 or x86 subfolder
 * next to the program. IsAvailable probes and caches whether the library can be loaded, and both
 * Version and Decode depend on it. Decode checks the header with WebPGetInfo, decodes into native
 * BGRA memory, wraps that memory in a frozen BitmapSource and then frees the native buffer.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MireBex.Infrastructure
{
    /// <summary>
    /// 借助随程序携带的 libwebpdecoder.dll 解码 webp 图片。
    /// </summary>
    public static class WebpDecoder
    {
        private const string Lib = "libwebpdecoder.dll";
        /// <summary>
        /// Null until the first IsAvailable check; the result is cached even when it is false, so a
        /// failed load is not retried.
        /// </summary>
        private static bool? _loaded;

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string path);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern int WebPGetDecoderVersion();

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern int WebPGetInfo(byte[] data, UIntPtr size, out int w, out int h);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr WebPDecodeBGRA(byte[] data, UIntPtr size, out int w, out int h);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern void WebPFree(IntPtr ptr);

        /// <summary>DLL 已显式载入（进程的 DLL 搜索顺序里没有它自己所在的子目录）。</summary>
        public static bool IsAvailable
        {
            get
            {
                if (_loaded.HasValue) return _loaded.Value;
                try
                {
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        Environment.Is64BitProcess ? "x64" : "x86", Lib);
                    // Loading by full path first lets the later DllImport calls bind to the module
                    // already in the process, and a positive decoder version confirms that it
                    // responds.
                    _loaded = File.Exists(path) && LoadLibrary(path) != IntPtr.Zero
                        && WebPGetDecoderVersion() > 0;
                }
                catch (Exception ex)
                {
                    Log.Error(Lib + " cannot be loaded", ex);
                    _loaded = false;
                }
                return _loaded.Value;
            }
        }

        /// <summary>解码器库版本。</summary>
        public static string Version
        {
            get
            {
                if (!IsAvailable) return null;
                int v = WebPGetDecoderVersion();
                // The version packs major, minor and revision into one byte each, so 0x010203
                // formats as 1.2.3.
                return string.Format("{0}.{1}.{2}", (v >> 16) & 0xFF, (v >> 8) & 0xFF, v & 0xFF);
            }
        }

        public static BitmapSource Decode(byte[] data)
        {
            if (!IsAvailable) throw new NotSupportedException(Lib + " is not available");
            UIntPtr size = new UIntPtr((uint)data.Length);
            int w, h;
            // Rejects the data before any native buffer is allocated.
            if (WebPGetInfo(data, size, out w, out h) == 0)
                throw new NotSupportedException("Not a WebP image (or an animated WebP)");
            IntPtr ptr = WebPDecodeBGRA(data, size, out w, out h);
            if (ptr == IntPtr.Zero) throw new NotSupportedException("WebP decoding failed");
            try
            {
                // Each BGRA pixel takes four bytes, so a 100 by 50 image has a stride of 400 and a
                // buffer of 20000 bytes.
                int stride = w * 4;
                var image = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, ptr, stride * h, stride);
                image.Freeze(); // 冻结后可跨线程使用
                return image;
            }
            finally
            {
                // Runs even if creating the bitmap throws, so the native buffer is released on
                // every path after a successful decode.
                WebPFree(ptr);
            }
        }
    }
}
