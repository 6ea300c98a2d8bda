/*
 * A TCP IDeviceLink. Open drops any earlier connection and connects with a 3 s timeout. It then
 * starts a background thread that forwards every received chunk through Received until the peer
 * closes or a read fails. The reader works on the client and stream it was started with and closes
 * that client itself. Close drops the shared fields, which makes Write throw "Not connected".
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace MireBex.Core.Devices
{
	public class TcpLink : IDeviceLink
	{
		readonly string	_host;
		readonly int	_port;
		TcpClient		_client;
		NetworkStream	_stream;
		Thread			_reader;
		public TcpLink(string host, int port)
		{
			if (string.IsNullOrWhiteSpace(host) || port <= 0)
				throw new ArgumentException("No host / port");
			_host = host.Trim();
			_port = port;
		}
		public event Action<byte[]> Received;
		/// <summary>
		/// Connected turns false once ReadLoop closes the client after the peer disconnects.
		/// </summary>
		public bool IsOpen => _client != null && _client.Connected;
		public string Description => _host + ":" + _port.ToString();

		// Throws when the host is unreachable.
		public void Open()
		{
			Close();
			var client = new TcpClient();
			var async = client.BeginConnect(_host, _port, null, null);
			// On timeout the pending attempt is closed and an IOException names the endpoint.
			if (!async.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(3))) {
				client.Close();
				throw new IOException(string.Format("{0}:{1} is not reachable.", _host, _port));
			}
			try {
				client.EndConnect(async);	// Throws the real connection error
			} catch (Exception) {
				client.Close();
				throw;
			}
			// Makes Write to a stalled peer throw after 3 s instead of blocking.
			client.SendTimeout = 3000;
			_client = client;
			_stream = client.GetStream();
			var stream = _stream;
			// A background thread does not keep the process alive.
			_reader = new Thread(() => ReadLoop(client, stream)) {IsBackground = true, Name = "TcpLink " + Description};
			_reader.Start();
		}
		private void ReadLoop(TcpClient client, NetworkStream stream)
		{
			var buffer = new byte[1024];
			try {
				while (true) {
					int n = stream.Read(buffer, 0, buffer.Length);
					// A read of 0 bytes means the peer closed the connection.
					if (n <= 0)
						break;
					// A copy is needed because buffer is reused by the next Read.
					var data = new byte[n];
					Array.Copy(buffer, data, n);
					Received?.Invoke(data);
				}
			} catch (Exception) {
			}
			// So IsOpen turns false even if Close() came late.
			try {
				client.Close();
			} catch (Exception) {
			}
		}
		public void Close()
		{
			try {
				// Disposing the stream makes the blocked Read in ReadLoop fail, which ends that
				// thread.
				_stream?.Dispose();
			} catch (Exception) {
			}
			try {
				_client?.Close();
			} catch (Exception) {
			}
			// With these null, IsOpen is false and Write throws.
			_stream = null;
			_client = null;
		}
		public void Write(byte[] data)
		{
			if (data == null || data.Length == 0)
				return;
			(_stream ?? throw new IOException("Not connected")).Write(data, 0, data.Length);
		}
		public void Dispose()
		{
			Close();
		}
	}
}
