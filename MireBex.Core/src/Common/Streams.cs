namespace MireBex.Core.Common
{
	/// <summary>CRC-32 (polynomial 0xEDB88320), as ZIP stores it.</summary>
	public class Crc32
	{
		private static readonly uint[] Table = BuildTable();
		private uint _crc = 0xFFFFFFFFu;

		public uint Value => ~_crc;

		public void Update(byte[] buffer, int offset, int count)
		{
			for (int i = offset; i < offset + count; i++)
				_crc = Table[(_crc ^ buffer[i]) & 0xFF] ^ (_crc >> 8);
		}

		private static uint[] BuildTable()
		{
			var table = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				uint c = n;
				for (int k = 0; k < 8; k++)
					c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
				table[n] = c;
			}
			return table;
		}
	}

	/// <summary>Passes everything to the inner stream but leaves it open when closed or disposed.</summary>
	public class NonClosing : System.IO.Stream
	{
		private readonly System.IO.Stream _inner;

		public NonClosing(System.IO.Stream inner)
		{
			_inner = inner;
		}

		public override bool CanRead => _inner.CanRead;
		public override bool CanSeek => _inner.CanSeek;
		public override bool CanWrite => _inner.CanWrite;
		public override long Length => _inner.Length;

		public override long Position
		{
			get => _inner.Position;
			set => _inner.Position = value;
		}

		public override void Flush() => _inner.Flush();
		public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);
		public override long Seek(long offset, System.IO.SeekOrigin origin) => _inner.Seek(offset, origin);
		public override void SetLength(long value) => _inner.SetLength(value);
		public override void Write(byte[] buffer, int offset, int count) => _inner.Write(buffer, offset, count);

		protected override void Dispose(bool disposing)
		{
			// The inner stream stays open for whoever owns it.
		}
	}

	/// <summary>
	/// Read-only window of a fixed length, starting at the inner stream's current position and
	/// read in order; it never reads past its end, so the inner stream then sits right after it.
	/// </summary>
	public class SubStream : System.IO.Stream
	{
		private readonly System.IO.Stream _inner;
		private readonly long _length;
		private long _read;

		public SubStream(System.IO.Stream inner, long length)
		{
			_inner = inner;
			_length = length;
		}

		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => false;
		public override long Length => _length;

		public override long Position
		{
			get => _read;
			set => throw new System.NotSupportedException();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			count = (int)System.Math.Min(count, _length - _read);
			if (count <= 0) return 0;
			int n = _inner.Read(buffer, offset, count);
			_read += n;
			return n;
		}

		public override void Flush() { }
		public override long Seek(long offset, System.IO.SeekOrigin origin) => throw new System.NotSupportedException();
		public override void SetLength(long value) => throw new System.NotSupportedException();
		public override void Write(byte[] buffer, int offset, int count) => throw new System.NotSupportedException();
	}
}
