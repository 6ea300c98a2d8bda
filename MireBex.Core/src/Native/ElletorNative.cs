/*
 * Finds the architecture-specific elletor_core library beside the program, loads it once, checks
 * its interface version and edition, and wraps its exports as managed calls. Available does the
 * load and caches the result under a lock. Every public wrapper except the ZIP AES update and
 * auth-code calls goes through EnsureAvailable first, so a missing or mismatched library shows up
 * as InvalidOperationException carrying LoadError. Most strings go in as NUL-terminated UTF-8, and
 * results come back in caller-allocated buffers whose needed size the native side reports. ZIP AES
 * state lives in a ZipAesHandle that frees it natively.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace MireBex.Core.Native
{
    /// <summary>
    /// Loads elletor_core.dll from the x64 or x86 folder beside the program and wraps its exports.
    /// </summary>
    internal static class ElletorNative
    {
        /// <summary>
        /// Used both as the DllImport module name and to build the file name that Available loads
        /// by full path, so the two must stay the same.
        /// </summary>
        internal const string DllName = "elletor_core";

        /// <summary>Interface version the native library must report.</summary>
        public const int AbiVersion = 3;
        /// <summary>Edition the native library must be built for (Pro).</summary>
        public const int Edition = 1;

        public const int ErrLicense = -1, ErrInput = -2, ErrInternal = -3;

        private static readonly object SyncLock = new object();
        /// <summary>
        /// Three states: null means no load has been tried yet, otherwise it holds the cached
        /// outcome of the single attempt.
        /// </summary>
        private static bool? _loaded;
        /// <summary>Why Available is false.</summary>
        public static string LoadError { get; private set; }

        /// <summary>
        /// Loading by full path first means the DllImport calls below use this already-loaded
        /// module instead of searching for elletor_core.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "LoadLibraryW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string fileName);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern int elletor_abi_version();
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern int elletor_edition();
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int elletor_calculate(byte[] input, byte[] output, int cap);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int elletor_refund(byte[] input, byte[] output, int cap);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern int elletor_random(byte[] output, int len);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern ZipAesHandle elletor_zip_aes_new(byte[] password, int passwordLen, byte[] salt, int saltLen,
            int keyLen, int encrypt, byte[] verifier);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int elletor_zip_aes_update(ZipAesHandle state, byte* buffer, int len);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int elletor_zip_aes_auth_code(ZipAesHandle state, byte[] output);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void elletor_zip_aes_free(IntPtr state);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int elletor_password_hash(byte[] password, int passwordLen, byte[] output, int cap);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int elletor_password_verify(byte[] password, int passwordLen, byte[] stored);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int elletor_activate(byte[] name, byte[] email, byte[] key, byte[] output, int cap);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern int elletor_status(byte[] output, int cap);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern int elletor_reset();
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern int elletor_buy_url(byte[] output, int cap);
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)] private static extern void elletor_params(out ElletorParams value);

        public static bool Available
        {
            get
            {
                // Load once per process. The lock keeps two threads from racing the first load.
                lock (SyncLock)
                {
                    // Only the first caller runs the checks, and a failure is cached too. A
                    // library added after a failed first call is not picked up until the process
                    // restarts.
                    if (!_loaded.HasValue)
                    {
                        // The library is architecture specific and is loaded by its full path.
                        string path = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                            Environment.Is64BitProcess ? "x64" : "x86"), DllName + ".dll");
                        // Each failure branch sets LoadError, and success is later decided only by
                        // LoadError staying null.
                        if (!File.Exists(path)) { LoadError = path + " not found"; }
                        else if (LoadLibrary(path) == IntPtr.Zero)
                            LoadError = path + ": LoadLibrary failed (error " + Marshal.GetLastWin32Error() + ")";
                        else
                            try
                            {
                                // This is the first call through DllImport, so an export the
                                // loaded module lacks throws here and the catch below turns it
                                // into LoadError.
                                int abi = elletor_abi_version();
                                if (abi != AbiVersion) LoadError = path + ": interface version " + abi + ", expected " + AbiVersion;
                                else if (elletor_edition() != Edition)
                                {
                                    // Refuse a library built for another edition.
                                    LoadError = path + ": built for the Free edition, this program is the Pro edition";
                                }
                            }
                            catch (Exception ex) { LoadError = path + ": " + ex.Message; }
                        // For example, if the version check sets LoadError, this stores false and
                        // every later read returns false without retrying.
                        _loaded = LoadError == null;
                    }
                    return _loaded.Value;
                }
            }
        }

        /// <summary>
        /// Used as the guard before native calls, so callers get LoadError as the exception
        /// message.
        /// </summary>
        internal static void EnsureAvailable()
        {
            if (!Available) throw new InvalidOperationException(LoadError);
        }

        internal static byte[] Utf8(string s)
        {
            // Concatenating with a null s yields just the terminator, so null becomes a single
            // zero byte. "ab" becomes three bytes: a, b, 0.
            return Encoding.UTF8.GetBytes(s + "\0");
        }

        internal static string Decode(byte[] buffer, int need)
        {
            // need counts the terminator. For need 6 this decodes 5 bytes. need 0 or negative
            // gives an empty string, and a need larger than the buffer is capped at buffer length
            // minus one.
            return Encoding.UTF8.GetString(buffer, 0, Math.Max(0, Math.Min(need, buffer.Length) - 1));
        }

        internal static string ReadString(Func<byte[], int, int> call)
        {
            var buf = new byte[1024];
            // The native call returns the size it needs, terminator included, even when that is
            // more than cap.
            int n = call(buf, buf.Length);
            // For example, a reported 1500 makes a 1500-byte buffer for a second call. A negative
            // result is not rejected here and decodes to an empty string.
            if (n > buf.Length) { buf = new byte[n]; n = call(buf, buf.Length); }
            return Decode(buf, n);
        }

        private static string CallJson(Func<byte[], byte[], int, int> call, string name, string inputJson)
        {
            EnsureAvailable();
            var input = Utf8(inputJson);
            var buf = new byte[16384];
            // Same grow-and-retry pattern as ReadString, with a 16 KB first buffer.
            int n = call(input, buf, buf.Length);
            if (n > buf.Length) { buf = new byte[n]; n = call(input, buf, buf.Length); }
            // A zero or negative code, or a size that still does not fit after the retry, becomes
            // an exception naming the export and the returned value.
            if (n <= 0 || n > buf.Length) throw new InvalidOperationException(name + " failed (" + n + ")");
            return Decode(buf, n);
        }

        public static string Calculate(string inputJson)
        {
            return CallJson(elletor_calculate, "elletor_calculate", inputJson);
        }

        public static string Refund(string inputJson)
        {
            return CallJson(elletor_refund, "elletor_refund", inputJson);
        }

        // PRNG

        public static byte[] Random(int length)
        {
            // A nonzero return is treated as failure, and the whole buffer is filled.
            EnsureAvailable();
            var buf = new byte[length];
            if (elletor_random(buf, length) != 0) throw new InvalidOperationException("elletor_random failed");
            return buf;
        }

        // WinZip AES

        public static ZipAesHandle ZipAesNew(string password, byte[] salt, int keyLength, bool encrypt, out byte[] verifier)
        {
            EnsureAvailable();
            // The password is passed with an explicit length rather than a terminator, and null is
            // treated as empty.
            var pw = Encoding.UTF8.GetBytes(password ?? "");
            verifier = new byte[2];
            // The native call fills the two verifier bytes.
            var handle = elletor_zip_aes_new(pw, pw.Length, salt, salt.Length, keyLength, encrypt ? 1 : 0, verifier);
            // An invalid handle is disposed before throwing so it is not left for the finalizer.
            if (handle.IsInvalid) { handle.Dispose(); throw new InvalidOperationException("elletor_zip_aes_new failed (key length " + keyLength + ", salt " + salt.Length + ")"); }
            return handle;
        }

        public static unsafe void ZipAesUpdate(ZipAesHandle state, byte[] buffer, int offset, int count)
        {
            // Returning before validation and pinning means an offset equal to the buffer length
            // with a count of zero is accepted, since &buffer[offset] would throw on it.
            if (count == 0) return;
            if (offset < 0 || count < 0 || offset + count > buffer.Length) throw new ArgumentOutOfRangeException("count");
            // Pins the array and passes a pointer at offset, so the native call works on that
            // slice without copying. No EnsureAvailable is needed, because a valid state comes
            // only from ZipAesNew.
            fixed (byte* p = &buffer[offset])
                if (elletor_zip_aes_update(state, p, count) != 0) throw new InvalidOperationException("elletor_zip_aes_update failed");
        }

        public static byte[] ZipAesAuthCode(ZipAesHandle state)
        {
            // The native side writes a 10-byte authentication code into this buffer.
            var buf = new byte[10];
            if (elletor_zip_aes_auth_code(state, buf) != 0) throw new InvalidOperationException("elletor_zip_aes_auth_code failed");
            return buf;
        }

        // Passwords

        public static string PasswordHash(string password)
        {
            EnsureAvailable();
            var pw = Encoding.UTF8.GetBytes(password ?? "");
            // Fixed size with no retry: a result needing more than 512 bytes throws below.
            var buf = new byte[512];
            int n = elletor_password_hash(pw, pw.Length, buf, buf.Length);
            if (n <= 0 || n > buf.Length) throw new InvalidOperationException("elletor_password_hash failed (" + n + ")");
            return Decode(buf, n);
        }

        public static bool PasswordVerify(string password, string stored)
        {
            EnsureAvailable();
            var pw = Encoding.UTF8.GetBytes(password ?? "");
            // Only a return of exactly 1 counts as a match. Zero, error codes and any other value
            // all give false.
            return elletor_password_verify(pw, pw.Length, Utf8(stored)) == 1;
        }

        // Licensing

        /// <summary>null on success, otherwise the reason.</summary>
        public static string Activate(string name, string email, string key)
        {
            EnsureAvailable();
            var buf = new byte[1024];
            // A return of 0 means success. Any other value leaves the reason text in buf.
            if (elletor_activate(Utf8(name), Utf8(email), Utf8(key), buf, buf.Length) == 0) return null;
            int end = Array.IndexOf(buf, (byte)0);
            // Reads up to the first NUL byte, or the whole buffer if none was written.
            return Encoding.UTF8.GetString(buf, 0, end < 0 ? buf.Length : end);
        }

        public static string StatusJson()
        {
            EnsureAvailable();
            return ReadString(elletor_status);
        }

        public static bool Reset()
        {
            EnsureAvailable();
            // Only a native return of 0 counts as success.
            return elletor_reset() == 0;
        }

        public static string BuyUrl()
        {
            EnsureAvailable();
            return ReadString(elletor_buy_url);
        }

        public static ElletorParams Params()
        {
            EnsureAvailable();
            ElletorParams p;
            // The native call fills the struct, so ElletorParams must match its layout.
            elletor_params(out p);
            return p;
        }
    }

    /// <summary>elletor_params_t; the layout is part of the engine interface.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ElletorParams
    {
        /// <summary>
        /// Sequential layout: adding or reordering fields changes what the native call writes into.
        /// </summary>
        public int Licensed;
    }

    /// <summary>elletor_zip_aes_state handle, freed by the native library.</summary>
    internal sealed class ZipAesHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// The private constructor is what the marshaler uses to create the handle returned from
        /// elletor_zip_aes_new. The handle is owned, so it is released exactly once.
        /// </summary>
        private ZipAesHandle() : base(true) { }
        /// <summary>
        /// Zero and -1 are treated as invalid, so those values never reach elletor_zip_aes_free.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            // The return value of the native free is not checked. The release always reports
            // success.
            ElletorNative.elletor_zip_aes_free(handle);
            return true;
        }
    }

    /// <summary>
    /// Lets the application check whether the native library is usable.
    /// </summary>
    public static class NativeEngine
    {
        /// <summary>false when elletor_core.dll is missing, unloadable, or built for the wrong edition.</summary>
        public static bool Init()
        {
            // The first call here performs the one-time load described in Available.
            return ElletorNative.Available;
        }

        /// <summary>Why the native library is missing or unusable, or null when it is usable.</summary>
        public static string LoadError
        {
            // Reading Available first makes sure the load was attempted before LoadError is read.
            get { return ElletorNative.Available ? null : ElletorNative.LoadError; }
        }
    }
}
