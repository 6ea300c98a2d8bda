using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace MireBex.Core.Native
{
    /// <summary>
    /// P/Invoke bindings for elletor_core.dll loaded from the x64/ or x86/ subfolder
    /// under the application directory.
    /// </summary>
    internal static class ElletorNative
    {
        internal const string DllName = "elletor_core";

        [DllImport("kernel32", EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string fileName);

        /// <summary>
        /// ABI number this wrapper is written against; Available rejects a DLL that reports any
        /// other value, so a changed native signature or wire shape needs both sides raised
        /// together.
        /// </summary>
        public const int AbiVersion = 3;
        /// <summary>
        /// The loaded DLL must report this same edition; any other value makes Available false.
        /// </summary>
        public const int Edition = 0; // 0 = free
        public const int ErrLicense = -1;
        public const int ErrInput = -2;
        public const int ErrInternal = -3;

        /// <summary>
        /// Guards the one-time probe so concurrent first calls load and check the DLL only once.
        /// </summary>
        private static readonly object SyncLock = new object();
        /// <summary>
        /// Null until the first probe; afterwards the result is cached for the process, so a failed
        /// load is not retried without a restart.
        /// </summary>
        private static bool? _loaded;
        public static string LoadError { get; private set; }

        public static bool Available
        {
            get
            {
                lock (SyncLock)
                {
                    // Probe once: later calls return the cached result and leave LoadError as it
                    // was.
                    if (_loaded == null)
                    {
                        bool ok = true;
                        // Picks the folder that matches the process bitness, because a 32-bit
                        // process cannot load a 64-bit DLL or the reverse.
                        string path = System.IO.Path.Combine(
                            System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                            Environment.Is64BitProcess ? "x64" : "x86"), "elletor_core.dll");
                        if (!System.IO.File.Exists(path))
                        {
                            LoadError = path + " not found";
                            ok = false;
                        }
                        else if (LoadLibrary(path) == IntPtr.Zero)
                        {
                            LoadError = path + ": LoadLibrary failed (error "
                                + Marshal.GetLastWin32Error() + ")";
                            ok = false;
                        }
                        else
                        {
                            // The version calls are the first real entry points used, so a missing
                            // export or bad DLL throws here and is reported through LoadError.
                            try
                            {
                                int iv = elletor_abi_version();
                                if (iv != AbiVersion)
                                {
                                    LoadError = path + ": interface version " + iv + ", expected " + AbiVersion;
                                    ok = false;
                                }
                                else if (elletor_edition() != Edition)
                                {
                                    LoadError = path + ": built for the Pro edition, this program is the Free edition";
                                    ok = false;
                                }
                            }
                            catch (Exception ex)
                            {
                                LoadError = path + ": " + ex.Message;
                                ok = false;
                            }
                        }
                        _loaded = ok;
                    }
                    return _loaded.Value;
                }
            }
        }

        internal static void EnsureAvailable()
        {
            // LoadError holds the message set by the failed probe.
            if (!Available) throw new InvalidOperationException(LoadError);
        }

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int elletor_abi_version();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int elletor_edition();

        // --- Cart calculation: JSON in, JSON out ---------------------------
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int elletor_calculate(byte[] input, byte[] output, int cap);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int elletor_refund(byte[] input, byte[] output, int cap);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int elletor_random(byte[] output, int len);

        // --- ZIP-AES engine (WinZip AES) -----------------------------------
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern ZipAesHandle elletor_zip_aes_new(
            byte[] password, int passwordLen, byte[] salt, int saltLen,
            int keyLen, int encrypt, byte[] verifier);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int elletor_zip_aes_update(
            ZipAesHandle state, byte* buffer, int len);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int elletor_zip_aes_auth_code(ZipAesHandle state, byte[] output);

        /// <summary>
        /// Internal so ZipAesHandle can release the native state; callers outside the handle must
        /// not free it themselves.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void elletor_zip_aes_free(IntPtr state);

        // --- Password hash --------------------------------------------------
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int elletor_password_hash(byte[] password, int passwordLen, byte[] output, int cap);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int elletor_password_verify(byte[] password, int passwordLen, byte[] stored);

        internal static byte[] Utf8(string s)
        {
            // Adds a NUL terminator so the native side can read the input as a C string.
            return Encoding.UTF8.GetBytes(s + "\0");
        }

        internal static string Decode(byte[] buffer, int need)
        {
            // need counts the terminating NUL, so one byte is dropped; it is also clamped to the
            // buffer, and zero or negative gives an empty string. For example, need 6 with
            // "hello\0" decodes 5 bytes.
            return Encoding.UTF8.GetString(buffer, 0, Math.Max(0, Math.Min(need, buffer.Length) - 1));
        }

        /// <summary>Grow-and-retry for text functions that size their own buffer.</summary>
        internal static string ReadString(Func<byte[], int, int> call)
        {
            var buf = new byte[1024];
            int need = call(buf, buf.Length);
            // The native call returns the size it needs; when that exceeds the buffer, it is
            // called again once with exactly that size.
            if (need > buf.Length)
            {
                buf = new byte[need];
                need = call(buf, buf.Length);
            }
            return Decode(buf, need);
        }

        private static string CallJson(Func<byte[], byte[], int, int> call, string name, string inputJson)
        {
            EnsureAvailable();
            byte[] input = Utf8(inputJson);
            // Starts at 16 KB; a larger result is handled by one retry at the size the engine asks
            // for.
            byte[] output = new byte[16384];
            int need = call(input, output, output.Length);
            if (need > output.Length)
            {
                output = new byte[need];
                need = call(input, output, output.Length);
            }
            // Zero or a negative value is an error code (ErrLicense, ErrInput, ErrInternal); a
            // size still larger than the buffer after the retry is also treated as a failure.
            if (need <= 0 || need > output.Length)
                throw new InvalidOperationException(name + " failed (" + need + ")");
            return Decode(output, need);
        }

        public static string Calculate(string inputJson)
        {
            return CallJson(elletor_calculate, "elletor_calculate", inputJson);
        }

        public static string Refund(string inputJson)
        {
            return CallJson(elletor_refund, "elletor_refund", inputJson);
        }

        /// <summary>Random bytes from the native engine.</summary>
        public static byte[] Random(int length)
        {
            EnsureAvailable();
            var bytes = new byte[length];
            if (elletor_random(bytes, length) != 0)
                throw new InvalidOperationException("elletor_random failed");
            return bytes;
        }

        public static ZipAesHandle ZipAesNew(string password, byte[] salt, int keyLength,
            bool encrypt, out byte[] verifier)
        {
            EnsureAvailable();
            // The password is passed with an explicit length and no terminator; null is treated as
            // an empty password.
            byte[] pw = Encoding.UTF8.GetBytes(password ?? "");
            // Filled by the native call with the two-byte password verifier.
            verifier = new byte[2];
            var h = elletor_zip_aes_new(pw, pw.Length, salt, salt.Length,
                                      keyLength, encrypt ? 1 : 0, verifier);
            // A zero or -1 handle means the native side rejected the arguments; it is disposed
            // before the throw.
            if (h.IsInvalid)
            {
                h.Dispose();
                throw new InvalidOperationException("elletor_zip_aes_new failed (key length "
                   + keyLength + ", salt " + salt.Length + ")");
            }
            return h;
        }

        public unsafe static void ZipAesUpdate(ZipAesHandle state, byte[] buffer, int offset, int count)
        {
            // Returns before the bounds check, so a zero count is accepted for any offset,
            // including an empty buffer where &buffer[offset] would throw.
            if (count == 0) return;
            if (offset < 0 || count < 0 || offset + count > buffer.Length)
                throw new ArgumentOutOfRangeException("count");
            // Pins the array so the native code works on the bytes in place; the range is
            // transformed in the caller's buffer.
            fixed (byte* p = &buffer[offset])
            {
                if (elletor_zip_aes_update(state, p, count) != 0)
                    throw new InvalidOperationException("elletor_zip_aes_update failed");
            }
        }

        public static byte[] ZipAesAuthCode(ZipAesHandle state)
        {
            // Ten-byte authentication code, read after all data has gone through ZipAesUpdate.
            var code = new byte[10];
            if (elletor_zip_aes_auth_code(state, code) != 0)
                throw new InvalidOperationException("elletor_zip_aes_auth_code failed");
            return code;
        }

        public static string PasswordHash(string password)
        {
            EnsureAvailable();
            byte[] pw = Encoding.UTF8.GetBytes(password ?? "");
            // Fixed 512-byte buffer with no retry; a longer result counts as a failure.
            byte[] output = new byte[512];
            int need = elletor_password_hash(pw, pw.Length, output, output.Length);
            if (need <= 0 || need > output.Length)
                throw new InvalidOperationException("elletor_password_hash failed (" + need + ")");
            return Decode(output, need);
        }

        public static bool PasswordVerify(string password, string stored)
        {
            EnsureAvailable();
            byte[] pw = Encoding.UTF8.GetBytes(password ?? "");
            // Only a return of 1 counts as a match; any error code gives false. The stored hash is
            // sent NUL-terminated.
            return elletor_password_verify(pw, pw.Length, Utf8(stored)) == 1;
        }
    }

    internal sealed class ZipAesHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Created only by the marshaller as a return value; ownsHandle true means the native state
        /// is freed when the handle is disposed or finalized.
        /// </summary>
        private ZipAesHandle() : base(true) { }

        protected override bool ReleaseHandle()
        {
            ElletorNative.elletor_zip_aes_free(handle);
            return true;
        }
    }

    /// <summary>Engine availability wrapper.</summary>
    public static class NativeEngine
    {
        /// <summary>
        /// Triggers the one-time load and version check.
        /// </summary>
        public static bool Init()
        {
            return ElletorNative.Available;
        }

        public static string LoadError
        {
            // Null while the engine is usable.
            get { return ElletorNative.Available ? null : ElletorNative.LoadError; }
        }
    }
}
