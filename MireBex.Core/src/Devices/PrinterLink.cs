/*
 * Turns a byte-sending delegate into an IDeviceLink that is always open and never receives. Write
 * forwards to the delegate, and the lifecycle methods do nothing.
 */
using System;

namespace MireBex.Core.Devices
{
	public class PrinterLink : IDeviceLink
	{
		readonly Action<byte[]>	_send;
		public PrinterLink(Action<byte[]> send, string description)
		{
			_send = send;
			Description = description;
		}
		public string Description	{get;}
		public bool IsOpen => true;
		public event Action<byte[]> Received {add {} remove {}}		// A printer sends nothing back
		public void Open()
		{
		}
		public void Close()
		{
		}
		public void Write(byte[] data)
		{
			_send(data);
		}
		public void Dispose()
		{
		}
	}
}
