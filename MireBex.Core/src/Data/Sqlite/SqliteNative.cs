/*
 * Declares the SQLite C functions used by the data layer, together with result-code, column-type
 * and open-flag constants, and helpers that turn strings into null-terminated UTF-8 and native
 * UTF-16 pointers back into strings. A static constructor first loads a sqlite3.dll from an
 * architecture-named subfolder, if one is present. Calling any member, including the empty
 * EnsureLoaded, runs that constructor before the first native call. SqliteException.Check lets OK,
 * ROW and DONE pass and turns every other code into an exception carrying the error message.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MireBex.Core.Data.Sqlite
{
	/// <summary>
	/// Thin P/Invoke surface over the SQLite 3 C API.  Text is read and bound through
	/// the UTF-16 (<c>sqlite3_*16</c>) functions, .NET's native string encoding.
	/// <para />
	/// A <c>sqlite3.dll</c> next to the application, in the folder matching the process
	/// architecture, is loaded in preference to any other copy.
	/// </summary>
	static class SqliteNative
	{
		const string Lib = "sqlite3";

		/// <summary>
		/// Short names; the SQLITE_ and OPEN_ constants below repeat several of the same values.
		/// </summary>
		public const int OK = 0, ROW = 100, DONE = 101, BUSY = 5, LOCKED = 6;

		public const int SQLITE_OK = 0, SQLITE_ERROR = 1, SQLITE_BUSY = 5, SQLITE_LOCKED = 6, SQLITE_DONE = 101,
			SQLITE_OPEN_READONLY = 0x1, SQLITE_OPEN_READWRITE = 0x2, SQLITE_OPEN_CREATE = 0x4;

		/// <summary>
		/// Values returned by sqlite3_column_type.
		/// </summary>
		public const int TYPE_INTEGER = 1, TYPE_FLOAT = 2, TYPE_TEXT = 3, TYPE_BLOB = 4, TYPE_NULL = 5;

		/// <summary>
		/// OPEN_FULLMUTEX asks SQLite to serialize use of one connection across threads.
		/// </summary>
		public const int OPEN_READONLY = 0x1, OPEN_READWRITE = 0x2, OPEN_CREATE = 0x4, OPEN_FULLMUTEX = 0x10000;

		/// <summary>
		/// Passed as the bind destructor so SQLite copies the text or blob before the call returns,
		/// since the marshalled managed buffer does not outlive the call.
		/// </summary>
		public static readonly IntPtr Transient = new IntPtr(-1);  // SQLITE_TRANSIENT

		static SqliteNative()
		{
			// Prefer our own copy of the bundled library over any sqlite3.dll from the system
			string dir = System.IO.Path.Combine(System.IO.Path.Combine(
				AppDomain.CurrentDomain.BaseDirectory, Environment.Is64BitProcess ? "x64" : "x86"), "sqlite3.dll");
			// A missing file is not an error, and the plain library name then resolves through the
			// normal search. A file that exists but fails to load throws, with the Win32 code kept
			// by SetLastError.
			if (System.IO.File.Exists(dir) && LoadLibrary(dir) == IntPtr.Zero)
				throw new DllNotFoundException(string.Format("Cannot load {0} (error {1}).", dir, Marshal.GetLastWin32Error()));
		}

		[DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern IntPtr LoadLibrary(string path);

		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern int sqlite3_open_v2(byte[] filenameUtf8, out IntPtr db, int flags, IntPtr vfs);
		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern int sqlite3_close_v2(IntPtr db);
		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern int sqlite3_busy_timeout(IntPtr db, int ms);
		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr sqlite3_errmsg16(IntPtr db);
		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr sqlite3_errstr(int rc);
		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr sqlite3_libversion();

		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern int sqlite3_changes(IntPtr db);
		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern int sqlite3_total_changes(IntPtr db);

		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern void sqlite3_interrupt(IntPtr db);

		/// <summary>
		/// The SQL is passed as a pointer with an explicit byte count, and tail receives the point
		/// where the first statement ended.
		/// </summary>
		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern int sqlite3_prepare_v2(IntPtr db, IntPtr sqlUtf8, int nBytes, out IntPtr stmt, out IntPtr tail);
		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern int sqlite3_step(IntPtr stmt);
		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern int sqlite3_finalize(IntPtr stmt);

		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern int sqlite3_bind_parameter_index(IntPtr stmt, byte[] nameUtf8);
		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern int sqlite3_bind_null(IntPtr stmt, int index);
		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern int sqlite3_bind_int64(IntPtr stmt, int index, long value);
		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern int sqlite3_bind_double(IntPtr stmt, int index, double value);
		[DllImport(Lib, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		public static extern int sqlite3_bind_text16(IntPtr stmt, int index, string value, int nBytes, IntPtr destructor);
		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern int sqlite3_bind_blob(IntPtr stmt, int index, byte[] value, int nBytes, IntPtr destructor);

		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern int sqlite3_column_count(IntPtr stmt);
		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr sqlite3_column_name16(IntPtr stmt, int col);
		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr sqlite3_column_decltype16(IntPtr stmt, int col);
		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern int sqlite3_column_type(IntPtr stmt, int col);
		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern long sqlite3_column_int64(IntPtr stmt, int col);
		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern double sqlite3_column_double(IntPtr stmt, int col);
		/// <summary>
		/// The returned pointer belongs to the statement and stays valid only until the next step
		/// or finalize, so Uni should copy it at once.
		/// </summary>
		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr sqlite3_column_text16(IntPtr stmt, int col);
		/// <summary>
		/// A byte count of UTF-16 text, so the number of characters is half of it.
		/// </summary>
		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern int sqlite3_column_bytes16(IntPtr stmt, int col);
		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr sqlite3_column_blob(IntPtr stmt, int col);
		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern int sqlite3_column_bytes(IntPtr stmt, int col);

		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr sqlite3_backup_init(IntPtr dest, byte[] destNameUtf8, IntPtr source, byte[] sourceNameUtf8);
		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern int sqlite3_backup_step(IntPtr backup, int pages);
		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		public static extern int sqlite3_backup_finish(IntPtr backup);

		/// <summary>Null-terminated UTF-8.</summary>
		public static byte[] Utf8Z(string s)
		{
			// Appending the NUL before encoding puts the terminator in the array, so "ab" becomes
			// 3 bytes.
			return Encoding.UTF8.GetBytes(s + "\0");
		}

		public static string Uni(IntPtr p)
		{
			// A null pointer, which the column text functions return for NULL values, maps to null
			// rather than to an empty string.
			return p == IntPtr.Zero ? null : Marshal.PtrToStringUni(p);
		}

		public static string ErrorMessage(IntPtr db, int rc)
		{
			// Without a connection, as after an open that gave no handle, only the generic text
			// for the code is available. With a connection, its latest message is used.
			return db == IntPtr.Zero ? Marshal.PtrToStringAnsi(sqlite3_errstr(rc)) : Uni(sqlite3_errmsg16(db));
		}

		/// <summary>
		/// Called once at startup to guarantee the native library can be found.
		/// </summary>
		public static void EnsureLoaded()
		{
		}
	}

	public class SqliteException : System.Data.Common.DbException
	{
		public SqliteException(string message, int resultCode) : base(message, resultCode)
		{
			ResultCode = resultCode;
		}

		public int ResultCode { get; }

		internal static void Check(IntPtr db, int rc)
		{
			// Only OK, ROW and DONE return. BUSY, LOCKED and every other code throw, with the code
			// kept both in ResultCode and as the DbException error code.
			switch (rc)
			{
				case SqliteNative.OK:
				case SqliteNative.ROW:
				case SqliteNative.DONE:
					return;
				default:
					throw new SqliteException(string.Format("SQLite error {0}: {1}", rc, SqliteNative.ErrorMessage(db, rc)), rc);
			}
		}
	}
}
