/*
 * Buffers bytes that arrive in arbitrary chunks and cuts them into frames. A frame is marked
 * either by an optional start pattern plus an end pattern, or by a fixed length. Each Push appends
 * the new bytes and then extracts every complete frame. A frame with a start marker keeps that
 * marker, and the end marker is dropped. The buffer carries partial frames between calls until
 * Reset clears it.
 */
using System;
using System.Collections.Generic;

namespace MireBex.Core.Devices
{
	// バイナリの ASCII ストリームから 1 件の応答を取り出す
	public class Framer
	{
		const int MaxBuffer = 4096;
		readonly byte[]		_start, _end;
		readonly int		_length;
		readonly List<byte>	_buffer = new List<byte>();

		public Framer(FrameSpec spec)
		{
			// A null spec gets the end text "0D 0A", turned into bytes by CommandTemplate.Build
			// like any profile marker.
			spec = spec ?? new FrameSpec{End = "0D 0A"};
			_start	= string.IsNullOrWhiteSpace(spec.Start) ? null : CommandTemplate.Build(spec.Start, null, null);
			_end	= string.IsNullOrWhiteSpace(spec.End) ? null : CommandTemplate.Build(spec.End, null, null);
			_length	= spec.Length;
			// With no end marker and no positive length, the fixed-length branch would keep adding
			// empty frames forever, so a single 0x0D byte becomes the end.
			if (_end == null && _length <= 0)
				_end = new byte[] {0x0D};
		}
		public IEnumerable<byte[]> Push(byte[] data)
		{
			return Push(data, 0, data != null ? data.Length : 0);
		}
		public IEnumerable<byte[]> Push(byte[] data, int offset, int count)
		{
			var ret = new List<byte[]>();
			for (int i = 0; i < count; i ++)
				_buffer.Add(data[offset + i]);

			while (true) {
				if (_start != null) {
					int p = IndexOf(_buffer, _start, 0);
					if (p < 0) {
						// Keeps the last start.Length-1 bytes because a marker can be split across
						// chunks: a 2-byte start keeps 1 byte.
						int keep = Math.Min(_buffer.Count, _start.Length - 1);
						_buffer.RemoveRange(0, _buffer.Count - keep);
						break;
					}
					if (p > 0)
						_buffer.RemoveRange(0, p);
				}
				if (_end != null) {
					// The end search starts after the start marker, so end bytes inside the marker
					// are not matched.
					int e = IndexOf(_buffer, _end, _start == null ? 0 : _start.Length);
					if (e < 0)
						break;
					var frame = _buffer.GetRange(0, e).ToArray();
					_buffer.RemoveRange(0, e + _end.Length);
					// Two end markers in a row give an empty frame, which is dropped.
					if (frame.Length > 0) {
						ret.Add(frame);
					}
				} else {
					// In fixed-length mode the start marker counts toward the length.
					if (_buffer.Count < _length)
						break;
					ret.Add(_buffer.GetRange(0, _length).ToArray());
					_buffer.RemoveRange(0, _length);
				}
			}
			if (_buffer.Count > MaxBuffer)
				_buffer.Clear();		// 壊れた上流で無限に溜まるのを防ぐ
			return ret;
		}
		public void Reset()
		{
			_buffer.Clear();
		}
		private static int IndexOf(List<byte> buffer, byte[] pattern, int from)
		{
			// Plain forward scan; it returns -1 when fewer than pattern.Length bytes remain after
			// from.
			for (int s = from; s <= buffer.Count - pattern.Length; s ++) {
				bool match = true;
				for (int i = 0; i < pattern.Length; i ++)
					if (buffer[s + i] != pattern[i]) {
						match = false;
						break;
					}
				if (match)
					return s;
			}
			return -1;
		}
	}
}
