/*
 * Drives a character line display. Show only records the newest state and posts at most one Render
 * at a time, so quick updates collapse into a single send. Render keeps at least 100 ms between
 * sends, lays the state out through LineDisplayLayout, encodes it and sends it. OnOpened sends the
 * profile's "init" command and then redraws, so a reconnect restores the screen. _gate guards
 * _pending and _scheduled between the callers of Show and the thread that runs posted work.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace MireBex.Core.Devices
{
	public class GenericLineDisplay : DeviceBase, ICustomerDisplay
	{
		const int MinIntervalMs = 100;
		readonly DeviceProfile		_profile;
		readonly DisplayText		_text;
		CustomerDisplayState		_current = CustomerDisplayState.Idle();
		readonly Encoding			_encoding;
		CustomerDisplayState		_pending;
		bool						_scheduled;
		DateTime					_lastRender;
		readonly object				_gate = new object();

		public GenericLineDisplay(DeviceSetup setup, IDeviceLink link, DisplayText text) : base(setup, link)
		{
			_profile	= setup.Profile;
			_text		= text ?? new DisplayText();
			// The "codePage" setting defaults to 437.
			_encoding	= GetEncoding(setup.Int("codePage", 437));
		}
		public int Cols	=> _profile.Cols > 0 ? _profile.Cols : 20;
		public int Rows	=> _profile.Rows > 0 ? _profile.Rows : 2;

		public void Show(CustomerDisplayState state)
		{
			lock (_gate) {
				_pending = state;
				// A Render is already queued and will pick up this newer state; states in between
				// are never shown.
				if (_scheduled)
					return;
				_scheduled = true;
			}
			Post(Render);
		}
		protected override void OnOpened()
		{
			var init = _profile.Command("init");
			if (init != null)
				Send(CommandTemplate.Build(init, null, null));
			lock (_gate)
				if (_pending == null)
					_pending = _current;
			Render();
		}
		private void Render()
		{
			// If the last render was 30 ms ago, this sleeps 70 ms. The initial _lastRender is
			// DateTime.MinValue, so the first wait is negative.
			double wait = MinIntervalMs - (DateTime.UtcNow - _lastRender).TotalMilliseconds;
			if (wait > 0)
				Thread.Sleep((int)wait);
			CustomerDisplayState state;
			lock (_gate) {
				state = _pending;
				_pending = null;
				_scheduled = false;
			}
			if (state == null)
				return;
			// _current changes only when something is actually sent, which is what OnOpened
			// repeats.
			_current = state;
			_lastRender = DateTime.UtcNow;
			Send(Encode(LineDisplayLayout.Build(state, Cols, Rows, _text)));
		}
		public byte[] Encode(string[] lines)
		{
			var ms = new System.IO.MemoryStream();
			void W(byte[] e) {
				ms.Write(e, 0, e.Length);
			}
			var moveTo = _profile.Command("moveTo");
			// Without moveTo, one home command (or clear) comes first, and then the lines are
			// written back to back, each padded to Cols.
			if (moveTo == null) {
				var home = _profile.Command("home") ?? _profile.Command("clear");
				if (home != null)
					W(CommandTemplate.Build(home, null, null));
			}
			for (int i = 0; i < lines.Length; i ++) {
				if (moveTo != null)
					W(CommandTemplate.Build(moveTo, new Dictionary<string, object>{
						{"col", 1}, {"row", i + 1}, {"col0", 0}, {"row0", i}
					}, null));
				W(_encoding.GetBytes(lines[i]));
			}
			return ms.ToArray();
		}
		public static Encoding GetEncoding(int codePage)
		{
			try {
				// Replacement fallbacks put a replacement character where a character can't be
				// mapped, instead of throwing. An unavailable code page falls back to 437.
				return Encoding.GetEncoding(codePage > 0 ? codePage : 437,
						System.Text.EncoderFallback.ReplacementFallback,
						System.Text.DecoderFallback.ReplacementFallback);
			} catch (Exception) {
				return Encoding.GetEncoding(437);
			}
		}
	}
}
