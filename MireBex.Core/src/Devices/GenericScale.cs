/*
 * Reads a scale. Incoming bytes go through Framer into frames, and WeightParser turns each frame
 * into a reading. A reading is marked stable only when two stable parses in a row agree on value
 * and unit. WeightChanged fires only when value, unit or stability change. OnIdle sends the poll
 * command and throws when no counted frame has arrived for 5 s. OnFailed clears Last and raises
 * null so subscribers see that no weight is available.
 */
using System;

namespace MireBex.Core.Devices
{
	public class GenericScale : DeviceBase, IScale
	{
		const int NoDataSeconds = 5;
		readonly DeviceProfile		_profile;
		readonly Framer				_framer;
		readonly WeightParser		_parser;
		readonly byte[]				_poll;
		WeightReading				_previous;
		DateTime					_lastFrame;
		DateTime					_lastValid;
		public WeightReading Last	{get; private set;}
		public event EventHandler<WeightReading> WeightChanged;

		public GenericScale(DeviceSetup setup, IDeviceLink link) : base(setup, link)
		{
			_profile	= setup.Profile;
			_framer		= new Framer(_profile.Frame);
			_parser		= new WeightParser(_profile.Parse);
			_poll		= string.IsNullOrWhiteSpace(_profile.Poll?.Command) ? null : CommandTemplate.Build(_profile.Poll.Command, null, null);
		}
		public bool CanTare => !string.IsNullOrWhiteSpace(_profile.Tare);
		public bool CanZero => !string.IsNullOrWhiteSpace(_profile.Zero);
		/// <summary>
		/// The interval is the profile's poll interval, or 300 ms, with a floor of 100 ms: an
		/// interval of 50 gives 100. Without polling, idle runs every 1000 ms only to check for
		/// silence.
		/// </summary>
		protected override int IdleIntervalMs => _poll != null
				? Math.Max(100, _profile.Poll.IntervalMs > 0 ? _profile.Poll.IntervalMs : 300)
				: 1000;

		public void Tare()
		{
			if (CanTare)
				Post(() => Send(CommandTemplate.Build(_profile.Tare, null, null)));
		}
		public void Zero()
		{
			if (CanZero)
				Post(() => Send(CommandTemplate.Build(_profile.Zero, null, null)));
		}
		protected override void OnOpened()
		{
			// Drops partial bytes from before the reconnect and restarts the stability chain. It
			// also resets the silence clock so OnIdle does not throw right away.
			_framer.Reset();
			_previous = null;
			_lastFrame = DateTime.UtcNow;
		}
		protected override void OnBytes(byte[] data)
		{
			foreach (var frame in _framer.Push(data)) {
				var r = _parser.Parse(frame);
				// A frame that fails to parse still counts as data only within 30 s of the last
				// valid one. _lastValid starts at MinValue, so a scale that sends only unreadable
				// frames trips the 5-s check.
				if (r != null || (DateTime.UtcNow - _lastValid).TotalSeconds < 30)
					_lastFrame = DateTime.UtcNow;
				if (r != null)
					_lastValid = DateTime.UtcNow;
				// An unreadable frame breaks the stability chain. A stable Last is republished as
				// unstable, stamped with the local time.
				if (r == null) {
					_previous = null;
					var last = Last;
					if (last != null && last.Stable) {
						Last = new WeightReading{Value = last.Value, Unit = last.Unit, Kilograms = last.Kilograms, Stable = false, Time = DateTime.Now};
						Raise(Last);
					}
					continue;
				}
				if (Status != DeviceStatus.Online)
					SetStatus(DeviceStatus.Online, Link.Description);
				// Two stable parses of 1.250 kg in a row give stable; the first stable parse after
				// a change is reported unstable.
				bool stable = r.Stable && _previous != null && _previous.Stable
						&& _previous.Value == r.Value && _previous.Unit == r.Unit;
				_previous = r;
				var reading = new WeightReading{Value = r.Value, Unit = r.Unit, Kilograms = r.Kilograms, Stable = stable, Time = r.Time};
				var old = Last;
				Last = reading;
				// A reading that differs only in Time raises no event.
				if (old == null || old.Value != reading.Value || old.Stable != reading.Stable || old.Unit != reading.Unit)
					Raise(reading);
			}
		}
		protected override void OnIdle()
		{
			if (_poll != null)
				Send(_poll);
			if ((DateTime.UtcNow - _lastFrame).TotalSeconds >= NoDataSeconds)
				throw new System.IO.IOException("No data from the scale");
		}
		protected override void OnFailed()
		{
			ClearReading();
		}
		private void ClearReading()
		{
			_previous = null;
			if (Last == null)
				return;
			Last = null;
			// Raised only when there was a reading, so repeated failures send one null.
			Raise(null);
		}
		private void Raise(WeightReading reading)
		{
			// A subscriber's exception is logged and goes no further, so frame processing
			// continues.
			try {
				WeightChanged?.Invoke(this, reading);
			} catch (Exception e) {
				DeviceLog.Error("Scale handler", e);
			}
		}
	}
}
