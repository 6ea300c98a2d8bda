/*
 * Wraps a SerialPort as an IDeviceLink. The constructor fills bad or missing settings with 9600
 * baud, 8 data bits, no parity and one stop bit. Data is read on the port's event thread and
 * passed on through Received. IsOpen also requires the port to still be listed, so an unplugged
 * adapter reads as closed.
 */
using System;
using System.IO.Ports;
using System.Linq;

namespace MireBex.Core.Devices
{
	public class SerialLink : IDeviceLink
	{
		readonly SerialPort		_port;
		public SerialLink(string portName, int baud, int dataBits, string parity, string stopBits)
		{
			if (string.IsNullOrWhiteSpace(portName))
				throw new ArgumentException("No serial port selected");
			// Data bits outside 5 to 8 become 8.
			_port = new SerialPort(portName.Trim(),
					baud > 0 ? baud : 9600, ParseParity(parity),
					dataBits >= 5 && dataBits <= 8 ? dataBits : 8, ParseStopBits(stopBits))
			{
				Handshake	= Handshake.None,
				ReadTimeout	= 500,
				WriteTimeout= 2000,
				DtrEnable	= true,
				RtsEnable	= true,
			};
			_port.DataReceived += OnDataReceived;
		}
		public event Action<byte[]> Received;
		/// <summary>
		/// GetPortNames is queried on every call.
		/// </summary>
		public bool IsOpen => _port.IsOpen && SerialPort.GetPortNames().Any(
				n => string.Equals(n, _port.PortName, StringComparison.OrdinalIgnoreCase));
		/// <summary>
		/// Gives text such as "COM3 9600 8N1", where N is the first letter of Parity.None.
		/// </summary>
		public string Description => string.Format("{0} {1} {2}{3}{4}",
				_port.PortName, _port.BaudRate, _port.DataBits, _port.Parity.ToString()[0], StopBitsText(_port.StopBits));

		public void Open()
		{
			if (!_port.IsOpen)
				_port.Open();
			// Drops bytes that arrived before this open.
			_port.DiscardInBuffer();
		}
		public void Close()
		{
			try {
				if (_port.IsOpen)
					_port.Close();
			} catch (System.IO.IOException) {		// The USB cable got pulled out
			} catch (UnauthorizedAccessException) {
			}
		}
		public void Write(byte[] data)
		{
			if (data == null || data.Length == 0)
				return;
			_port.Write(data, 0, data.Length);
		}
		// Serial-port thread
		private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			// Reads only what is buffered now. Errors are swallowed because this runs on the
			// port's event thread.
			try {
				int n = _port.BytesToRead;
				if (n <= 0)
					return;
				var buffer = new byte[n];
				int r = _port.Read(buffer, 0, n);
				if (r <= 0)
					return;
				if (r < n)
					Array.Resize(ref buffer, r);
				Received?.Invoke(buffer);
			} catch (Exception) {
			}
		}
		public static Parity ParseParity(string s)
		{
			Parity ret;
			// Names match case-insensitively ("even" gives Even). Numeric text also parses, so "2"
			// gives Even. Null or unknown text gives None.
			return Enum.TryParse(s ?? "", true, out ret) ? ret : Parity.None;
		}
		public static StopBits ParseStopBits(string s)
		{
			// Matching is case-sensitive, and anything else, including null, gives One;
			// StopBits.None is never returned.
			switch ((s ?? "").Trim()) {
			case "2":
			case "Two":
				return StopBits.Two;
			case "1.5":
			case "OnePointFive":
				return StopBits.OnePointFive;
			default:
				return StopBits.One;
			}
		}
		private static string StopBitsText(StopBits s)
		{
			switch (s) {
			case StopBits.OnePointFive:
				return "1.5";
			case StopBits.Two:
				return "2";
			default:
				return "1";
			}
		}
		public void Dispose()
		{
			// Unsubscribing first stops data events during shutdown.
			_port.DataReceived -= OnDataReceived;
			Close();
			_port.Dispose();
		}
	}
}
