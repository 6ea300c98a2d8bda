/*
 * Writes and reads ZIP archives on seekable streams. ZipWriter deflates each entry, and with a
 * password passes it through an AES-CTR stream keyed from a random salt. It then seeks back to
 * patch the CRC and sizes into the local header, and Finish appends the central directory and end
 * record from the entries it collected. ZipReader finds the end record in the file tail, builds
 * ZipEntry objects from the central directory, and Extract seeks to an entry's data, decrypts and
 * inflates it, then checks the authentication code, CRC and size.
 */
using MireBex.Core.Native;

namespace MireBex.Core.Common
{
	/// <summary>Thrown by <see cref="ZipReader.Extract"/> when the password is wrong or missing.</summary>
	public class ZipPasswordException : System.Exception
	{
		/// <summary>
		/// Required is true when an encrypted entry was opened with no password, and false when a
		/// given password failed the verifier check.
		/// </summary>
		public ZipPasswordException(bool required) : base(required ? "The archive is password protected." : "Wrong password.")
		{
			Required = required;
		}

		public bool Required { get; }
	}

	/// <summary>
	/// Writes a ZIP archive.  Entries are stored deflated, and protected with the
	/// WinZip AES scheme (AES-256) when a password is specified.
	/// <para />
	/// Method <c>99</c>: entry data = salt + verifier + AES-CTR ciphertext + 10-byte
	/// authentication code; the real compression method travels in the 0x9901 extra field.
	/// </summary>
	public sealed class ZipWriter : System.IDisposable
	{
		const ushort FlagEncrypted = 0x1;
		const ushort FlagUtf8 = 0x0800;
		const ushort MethodDeflate = 8;
		const ushort MethodAes = 99;  // WinZip AES

		readonly System.IO.Stream _out;
		readonly string _password;
		readonly System.Collections.Generic.List<Entry> _entries = new System.Collections.Generic.List<Entry>();
		/// <summary>
		/// Makes Finish run once, so calling Dispose after an explicit Finish does not append a
		/// second central directory.
		/// </summary>
		bool _finished;

		public ZipWriter(System.IO.Stream output, string password = null)
		{
			// Seeking is needed because Add goes back and rewrites header fields after the entry
			// data is written.
			if (!output.CanSeek) throw new System.ArgumentException("The output stream must be seekable.", nameof(output));
			_out = output;
			// An empty password counts as none, so entries are then stored as plain deflate.
			_password = string.IsNullOrEmpty(password) ? null : password;
		}

		public void Add(string name, System.IO.Stream source, System.DateTime modified)
		{
			// The offset is taken before the header is written; it is used both to patch the
			// header afterwards and in the central directory record.
			var entry = new Entry { Name = System.Text.Encoding.UTF8.GetBytes(name.Replace('\\', '/')), Method = _password != null ? MethodAes : MethodDeflate, Offset = Checked(_out.Position) };
			DosTime(modified, out entry.Time, out entry.Date);

			WriteLocalHeader(entry);

			long dataStart = _out.Position;
			var crc = new Crc32();
			long size = 0;
			var buffer = new byte[81920];

			using (var guard = new NonClosing(_out))
			{
				System.IO.Stream dest = guard;
				AesCtrStream aes = null;
				try
				{
					if (_password != null)
					{
						byte[] salt = ElletorNative.Random(16);
						// Salt and verifier go out in clear ahead of the ciphertext, in the order
						// OpenAes reads them back. Key length 32 pairs with the 16-byte salt and
						// the strength byte 3 in the extra field.
						aes = new AesCtrStream(guard, ElletorNative.ZipAesNew(_password, salt, 32, true, out byte[] verifier), true);
						dest = aes;
						guard.Write(salt, 0, salt.Length);
						guard.Write(verifier, 0, verifier.Length);
					}

					// leaveOpen lets disposing the deflater flush its last block into dest without
					// closing it. The deflater must be disposed before the authentication code is
					// taken.
					using (var deflate = new System.IO.Compression.DeflateStream(dest, System.IO.Compression.CompressionLevel.Optimal, true))
					{
						int n;
						while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
						{
							// CRC and size are counted on the uncompressed input, which is what
							// the header fields and the reader's checks use.
							crc.Update(buffer, 0, n);
							size += n;
							deflate.Write(buffer, 0, n);
						}
					}

					if (aes != null)
					{
						// The code is taken only after all ciphertext has gone through, and it is
						// appended as the last bytes of the entry data.
						aes.FlushFinal();
						byte[] mac = aes.AuthCode();
						guard.Write(mac, 0, mac.Length);
					}
				}
				finally
				{
					// Releases the native cipher state even when reading or compressing throws.
					aes?.Dispose();
				}
			}

			long endPos = _out.Position;

			// WinZip AE-2: the CRC field is zero
			entry.Crc = _password != null ? 0 : crc.Value;
			// For AES the compressed size covers salt, verifier, ciphertext and the 10-byte code,
			// which is exactly what OpenAes subtracts back out.
			entry.CompressedSize = Checked(endPos - dataStart);
			entry.Size = Checked(size);

			// The CRC field sits 14 bytes into the local header (signature 4, version 2, flags 2,
			// method 2, time 2, date 2). The three writes replace the zero placeholders, then the
			// position returns to the end of the data for the next entry.
			_out.Position = entry.Offset + 14;
			var w = new System.IO.BinaryWriter(new NonClosing(_out));
			w.Write(entry.Crc);
			w.Write(entry.CompressedSize);
			w.Write(entry.Size);
			w.Flush();
			_out.Position = endPos;

			_entries.Add(entry);
		}

		public void AddFile(string name, string path)
		{
			using (var s = System.IO.File.OpenRead(path))
				Add(name, s, System.IO.File.GetLastWriteTime(path));
		}

		void WriteLocalHeader(Entry e)
		{
			var w = new System.IO.BinaryWriter(new NonClosing(_out));
			w.Write(0x04034b50u);
			w.Write((ushort)(e.Method == MethodAes ? 51 : 20));       // version needed
			w.Write((ushort)(FlagUtf8 | (e.Method == MethodAes ? FlagEncrypted : 0)));
			w.Write(e.Method);                                        // AES ? 99 : deflate (8)
			w.Write(e.Time);
			w.Write(e.Date);
			w.Write(0u);  // crc / sizes unknown yet
			w.Write(0u);
			w.Write(0u);
			w.Write((ushort)e.Name.Length);
			// 11 is the 4-byte id and length plus the 7-byte payload written by WriteAesExtra.
			w.Write((ushort)(e.Method == MethodAes ? 11 : 0));
			w.Write(e.Name);
			if (e.Method == MethodAes) WriteAesExtra(w);
			w.Flush();
		}

		static void WriteAesExtra(System.IO.BinaryWriter w)
		{
			w.Write((ushort)0x9901);  // WinZip AE-x extra field
			// Payload length: vendor version 2, vendor id 2, strength 1, method 2 bytes.
			w.Write((ushort)7);
			w.Write((ushort)2);       // AE-2 (no CRC)
			w.Write((byte)'A');
			w.Write((byte)'E');
			w.Write((byte)3);         // AES-256
			w.Write(MethodDeflate);   // actual compression method
		}

		public void Finish()
		{
			if (_finished) return;
			_finished = true;

			// The central directory starts right after the last entry's data.
			uint cdStart = Checked(_out.Position);
			var w = new System.IO.BinaryWriter(new NonClosing(_out));

			foreach (var e in _entries)
			{
				bool aes = e.Method == MethodAes;
				w.Write(0x02014b50u);
				w.Write((ushort)(aes ? 51 : 20));    // version made by
				w.Write((ushort)(aes ? 51 : 20));    // version needed
				w.Write((ushort)(FlagUtf8 | (aes ? FlagEncrypted : 0)));
				w.Write(e.Method);
				w.Write(e.Time);
				w.Write(e.Date);
				w.Write(e.Crc);
				w.Write(e.CompressedSize);
				w.Write(e.Size);
				w.Write((ushort)e.Name.Length);
				w.Write((ushort)(aes ? 11 : 0));
				w.Write((ushort)0);                  // comment
				w.Write((ushort)0);                  // disk number start
				w.Write((ushort)0);                  // internal attributes
				w.Write(0u);                         // external attributes
				w.Write(e.Offset);
				w.Write(e.Name);
				if (aes) WriteAesExtra(w);
			}

			// Measured before the end record is written, so the size covers only the directory
			// records.
			uint cdSize = Checked(_out.Position) - cdStart;
			w.Write(0x06054b50u);
			w.Write((ushort)0);
			w.Write((ushort)0);
			w.Write((ushort)_entries.Count);
			w.Write((ushort)_entries.Count);
			w.Write(cdSize);
			w.Write(cdStart);
			w.Write((ushort)0);
			w.Flush();
		}

		public void Dispose()
		{
			// Writes the directory if Finish was not called. The output stream itself is left
			// open.
			Finish();
		}

		static uint Checked(long value)
		{
			// A position of 4,294,967,296 exceeds uint.MaxValue by one and throws instead of
			// wrapping to zero.
			if (value > uint.MaxValue) throw new System.IO.IOException("ZIP files larger than 4 GB are not supported.");
			return (uint)value;
		}

		static void DosTime(System.DateTime t, out ushort time, out ushort date)
		{
			// DOS dates cannot express years before 1980, so earlier times are clamped to that
			// year's first day.
			if (t.Year < 1980) t = new System.DateTime(1980, 1, 1);
			// Seconds are stored halved. For 14:37:59 this gives (14<<11)|(37<<5)|29 =
			// 28672+1184+29 = 29885.
			time = (ushort)((t.Hour << 11) | (t.Minute << 5) | (t.Second / 2));
			date = (ushort)(((t.Year - 1980) << 9) | (t.Month << 5) | t.Day);
		}

		class Entry
		{
			public byte[] Name;
			public ushort Method, Time, Date;
			public uint Crc, CompressedSize, Size, Offset;
		}
	}

	/// <summary>One entry of an existing archive.</summary>
	public class ZipEntry
	{
		internal ushort Method;
		/// <summary>
		/// For method 99 entries this holds the real compression method, taken from the AES extra
		/// field.
		/// </summary>
		internal ushort ActualMethod;
		internal ushort Flags;
		/// <summary>
		/// Chooses the salt length in OpenAes: 1 gives 8 bytes, 2 gives 12, anything else 16.
		/// </summary>
		internal int AesStrength;
		internal int AesVersion;
		internal uint Crc;
		internal uint CompressedSize;
		internal long LocalHeaderOffset;

		public string Name { get; internal set; }
		public long Size { get; internal set; }
		public bool IsEncrypted { get; internal set; }
	}

	/// <summary>
	/// Reads central directories and extracts entries; understands WinZip AES
	/// encryption (method 99) and stored or deflated entries.
	/// </summary>
	public sealed class ZipReader : System.IDisposable
	{
		readonly System.IO.Stream _in;

		public ZipReader(System.IO.Stream input)
		{
			if (!input.CanSeek) throw new System.ArgumentException("The input stream must be seekable.", nameof(input));
			_in = input;
			// The directory is parsed once here, and later calls only seek within the stream.
			Entries = ReadDirectory();
		}

		public System.Collections.Generic.IReadOnlyList<ZipEntry> Entries { get; }

		public bool IsEncrypted
		{
			get
			{
				foreach (var e in Entries) if (e.IsEncrypted) return true;
				return false;
			}
		}

		/// <summary>True if the password unlocks the first encrypted entry.</summary>
		public bool CheckPassword(string password)
		{
			// Only the first encrypted entry is tried, since either outcome returns. An archive
			// with no encrypted entries accepts any password.
			foreach (var e in Entries)
				if (e.IsEncrypted)
				{
					if (string.IsNullOrEmpty(password)) return false;
					try
					{
						// Opening runs the verifier comparison without decrypting data, and
						// disposing frees the native handle.
						using (var decrypted = OpenAes(e, password, out _)) return true;
					}
					catch (ZipPasswordException) { return false; }
				}
			return true;
		}

		public void Extract(ZipEntry entry, System.IO.Stream output, string password = null)
		{
			System.IO.Stream raw;
			AesCtrStream aesStream = null;
			ushort method;

			if (entry.IsEncrypted)
			{
				if (entry.Method != 99) throw new System.NotSupportedException("Only WinZip AES encrypted ZIP files are supported.");
				if (string.IsNullOrEmpty(password)) throw new ZipPasswordException(true);

				// OpenAes leaves the archive positioned at the ciphertext and limits reads to its
				// length, so the stored code follows right where reading ends.
				raw = aesStream = OpenAes(entry, password, out _);
				method = entry.ActualMethod;
			}
			else
			{
				// DataOffset uses the local header's own name and extra lengths, which may differ
				// from those in the central directory.
				_in.Position = DataOffset(entry);
				raw = new SubStream(_in, entry.CompressedSize);
				method = entry.Method;
			}

			var crc = new Crc32();
			long size = 0;

			try
			{
				// Method 8 inflates and method 0 copies bytes unchanged. Any other method yields
				// null and hits the throw below.
				using (System.IO.Stream decompressed =
					method == 8 ? (System.IO.Stream)new System.IO.Compression.DeflateStream(raw, System.IO.Compression.CompressionMode.Decompress, true) :
					method == 0 ? new NonClosing(raw) : null)
				{
					if (decompressed == null) throw new System.NotSupportedException("Unsupported compression method " + method + ".");

					var buffer = new byte[81920];
					int n;
					while ((n = decompressed.Read(buffer, 0, buffer.Length)) > 0)
					{
						crc.Update(buffer, 0, n);
						size += n;
						output.Write(buffer, 0, n);
					}
				}

				if (aesStream != null)
				{
					// Drain whatever the inflater left unread, then verify the 10-byte authentication code
					byte[] drain = new byte[4096];
					// Every remaining ciphertext byte must pass through ZipAesUpdate before
					// AuthCode is asked for, and the archive must stand at the stored code.
					while (aesStream.Read(drain, 0, drain.Length) > 0) { }

					byte[] mac = new byte[10];
					ReadExactly(_in, mac);
					if (!SameBytes(aesStream.AuthCode(), mac))
						throw new System.IO.InvalidDataException(entry.Name + ": authentication failed, the file is damaged.");
				}
			}
			finally
			{
				aesStream?.Dispose();
			}

			// WinZip AE-2 omits the CRC (set to zero) but the authentication code above already covers it
			if (!entry.IsEncrypted || entry.AesVersion == 1)
			{
				if (crc.Value != entry.Crc)
					throw new System.IO.InvalidDataException(entry.Name + ": CRC mismatch, the file is damaged.");
			}
			if (size != entry.Size)
				throw new System.IO.InvalidDataException(entry.Name + ": size mismatch, the file is damaged.");
		}

		public void ExtractToFile(ZipEntry entry, string path, string password = null)
		{
			using (var s = System.IO.File.Create(path))
				Extract(entry, s, password);
		}

		/// <summary>Creates an AES-CTR decrypting stream positioned at the entry's cipher data.</summary>
		AesCtrStream OpenAes(ZipEntry e, string password, out long length)
		{
			int saltLen = e.AesStrength == 1 ? 8 : e.AesStrength == 2 ? 12 : 16;

			_in.Position = DataOffset(e);
			byte[] salt = new byte[saltLen];
			byte[] verifier = new byte[2];
			ReadExactly(_in, salt);
			ReadExactly(_in, verifier);

			// Key length is twice the salt: 16, 24 or 32 bytes for strengths 1, 2 and 3.
			int keyLen = saltLen * 2;
			var h = ElletorNative.ZipAesNew(password, salt, keyLen, false, out byte[] check);

			// The arithmetic is done in long, so a short entry comes out negative. For example, a
			// 1000-byte AES-256 entry holds 1000 - 16 - 2 - 10 = 972 ciphertext bytes.
			length = e.CompressedSize - saltLen - 2 - 10;
			// Reject a wrong password, and an entry too short to hold any cipher data
			if (!SameBytes(check, verifier) || length < 0)
			{
				// No stream has taken the handle yet, so it is freed here before throwing.
				h.Dispose();
				if (!SameBytes(check, verifier)) throw new ZipPasswordException(false);
				throw new System.IO.InvalidDataException(e.Name + ": invalid encrypted entry.");
			}

			return new AesCtrStream(new SubStream(_in, length), h, false);
		}

		long DataOffset(ZipEntry e)
		{
			_in.Position = e.LocalHeaderOffset;
			var r = new System.IO.BinaryReader(new NonClosing(_in));
			if (r.ReadUInt32() != 0x04034b50u) throw new System.IO.InvalidDataException("Invalid local file header.");
			// Name and extra lengths sit at offset 26, and the fixed part of the header is 30
			// bytes long.
			_in.Position = e.LocalHeaderOffset + 26;
			ushort nameLen = r.ReadUInt16(), extraLen = r.ReadUInt16();
			return e.LocalHeaderOffset + 30 + nameLen + extraLen;
		}

		System.Collections.Generic.List<ZipEntry> ReadDirectory()
		{
			// Locate end-of-central-directory record by scanning the tail
			int tailLen = (int)System.Math.Min(_in.Length, 22 + 65535L);
			byte[] tail = new byte[tailLen];
			_in.Position = _in.Length - tailLen;
			ReadExactly(_in, tail);

			int eocd = -1;
			// Scanning back from the last position where a whole record fits finds the match
			// nearest the end.
			for (int i = tailLen - 22; i >= 0; i--)
				if (tail[i] == 'P' && tail[i + 1] == 'K' && tail[i + 2] == 5 && tail[i + 3] == 6) { eocd = i; break; }

			if (eocd < 0) throw new System.IO.InvalidDataException("Not a ZIP file.");

			// Offsets 10 and 16 of the end record hold the total entry count and the directory's
			// start offset.
			ushort count = System.BitConverter.ToUInt16(tail, eocd + 10);
			uint cdOffset = System.BitConverter.ToUInt32(tail, eocd + 16);

			var list = new System.Collections.Generic.List<ZipEntry>();
			_in.Position = cdOffset;
			var r = new System.IO.BinaryReader(new NonClosing(_in));

			for (int i = 0; i < count; i++)
			{
				if (r.ReadUInt32() != 0x02014b50u) throw new System.IO.InvalidDataException("Invalid central directory.");

				r.ReadUInt16();  // version made by
				r.ReadUInt16();  // version needed
				var e = new ZipEntry { Flags = r.ReadUInt16(), Method = r.ReadUInt16() };
				r.ReadUInt16();
				r.ReadUInt16();  // date/time
				e.Crc = r.ReadUInt32();
				e.CompressedSize = r.ReadUInt32();
				e.Size = r.ReadUInt32();
				ushort nameLen = r.ReadUInt16(), extraLen = r.ReadUInt16(), commentLen = r.ReadUInt16();
				r.ReadUInt16();  // disk number
				r.ReadUInt16();  // internal attributes
				r.ReadUInt32();  // external attributes
				e.LocalHeaderOffset = r.ReadUInt32();

				byte[] nameBytes = r.ReadBytes(nameLen);
				// Flag bit 11 marks UTF-8 names. Without it, names are decoded with code page 437.
				e.Name = ((e.Flags & 0x0800) != 0 ? System.Text.Encoding.UTF8 : System.Text.Encoding.GetEncoding(437)).GetString(nameBytes);

				byte[] extra = r.ReadBytes(extraLen);
				r.ReadBytes(commentLen);

				// Bit 0 marks encryption whatever the method. Extract rejects encrypted entries
				// whose method is not 99.
				e.IsEncrypted = (e.Flags & 0x1) != 0;

				if (e.Method == 99)
					ParseAesExtra(e, extra);

				list.Add(e);
			}

			return list;
		}

		static void ParseAesExtra(ZipEntry e, byte[] extra)
		{
			// Walks the extra field's id and length records. The bound check skips a truncated
			// record instead of reading past the array.
			for (int p = 0; p + 4 <= extra.Length;)
			{
				ushort id = System.BitConverter.ToUInt16(extra, p);
				ushort len = System.BitConverter.ToUInt16(extra, p + 2);

				if (id == 0x9901 && len >= 7 && p + 4 + len <= extra.Length)
				{
					// Payload layout: version at +4, vendor id at +6 (not read), strength at +8,
					// real method at +9.
					e.AesVersion = System.BitConverter.ToUInt16(extra, p + 4);
					e.AesStrength = extra[p + 8];
					e.ActualMethod = System.BitConverter.ToUInt16(extra, p + 9);
					return;
				}
				p += 4 + len;
			}
			// A method 99 entry without a usable record makes the whole directory read fail.
			throw new System.IO.InvalidDataException(e.Name + ": missing AES extra field.");
		}

		static void ReadExactly(System.IO.Stream s, byte[] buffer)
		{
			int got = 0;
			while (got < buffer.Length)
			{
				int n = s.Read(buffer, got, buffer.Length - got);
				if (n == 0) throw new System.IO.EndOfStreamException();
				got += n;
			}
		}

		static bool SameBytes(byte[] a, byte[] b)
		{
			if (a.Length != b.Length) return false;
			int diff = 0;
			// Differences are ORed over every byte, so the loop length does not depend on where
			// the first mismatch is.
			for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
			return diff == 0;  // no early exit
		}

		public void Dispose()
		{
			// The archive stream belongs to the caller
		}
	}

	/// <summary>AES in CTR mode — the stream cipher of WinZip AES.</summary>
	sealed class AesCtrStream : System.IO.Stream
	{
		readonly System.IO.Stream _inner;
		readonly bool _encrypt;
		readonly Native.ZipAesHandle _state;

		public AesCtrStream(System.IO.Stream inner, Native.ZipAesHandle state, bool encrypt)
		{
			_inner = inner;
			_state = state;
			_encrypt = encrypt;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			// The data is copied first because the update runs in place, and the caller's buffer
			// must stay unchanged.
			var tmp = new byte[count];
			System.Buffer.BlockCopy(buffer, offset, tmp, 0, count);
			ElletorNative.ZipAesUpdate(_state, tmp, 0, count);
			_inner.Write(tmp, 0, count);
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int n = _inner.Read(buffer, offset, count);
			// Runs only over the n bytes actually read, in place in the caller's buffer.
			if (n > 0) ElletorNative.ZipAesUpdate(_state, buffer, offset, n);
			return n;
		}

		/// <summary>Flushes the inner stream. Call once before writing the authentication code.</summary>
		public void FlushFinal()
		{
			_inner.Flush();
		}

		public byte[] AuthCode()
		{
			return ElletorNative.ZipAesAuthCode(_state);
		}

		protected override void Dispose(bool disposing)
		{
			// Only the native handle is owned here. The inner stream is not disposed.
			if (disposing) _state.Dispose();
			base.Dispose(disposing);
		}

		public override bool CanRead => !_encrypt;
		public override bool CanSeek => false;
		public override bool CanWrite => _encrypt;
		public override long Length => throw new System.NotSupportedException();
		public override long Position { get => throw new System.NotSupportedException(); set => throw new System.NotSupportedException(); }
		public override void Flush() { _inner.Flush(); }
		public override long Seek(long offset, System.IO.SeekOrigin origin) { throw new System.NotSupportedException(); }
		public override void SetLength(long value) { throw new System.NotSupportedException(); }
	}
}
