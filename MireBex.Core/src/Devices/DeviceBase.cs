using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace MireBex.Core.Devices
{
	/// <summary>
	/// A device behind a link, run on its own worker thread: Start opens the link there (and
	/// reopens it with a growing pause while it cannot be opened or is lost), Post queues work
	/// there, received bytes and idle ticks are handled there, so a driver never needs a lock
	/// for its own state. A throw from queued work or OnIdle marks the device NotConnected, or
	/// Error when it comes from the configuration (ArgumentException, FormatException).
	/// </summary>
	public abstract class DeviceBase : IDevice
	{
		const int MaxRetryMs = 30000;
		readonly Queue<Action>	_queue = new Queue<Action>();
		readonly object			_gate = new object();
		Thread					_worker;
		volatile bool			_stopping;

		protected DeviceBase(DeviceSetup setup, IDeviceLink link)
		{
			Setup	= setup;
			Link	= link;
			Link.Received += OnReceived;
		}
		public DeviceSetup Setup		{get;}
		public string Name				=> Setup.Name;
		protected IDeviceLink Link		{get;}
		public DeviceStatus Status		{get; private set;}
		public string StatusText		{get; private set;}
		public event EventHandler StatusChanged;

		protected virtual int IdleIntervalMs => 1000;
		protected virtual void OnOpened()
		{
		}
		protected virtual void OnBytes(byte[] data)
		{
		}
		protected virtual void OnIdle()
		{
		}
		protected virtual void OnFailed()
		{
		}

		public void Start()
		{
			lock (_gate) {
				if (_worker != null || _stopping)
					return;
				_worker = new Thread(Run) {IsBackground = true, Name = "Device " + Setup.Role};
			}
			SetStatus(DeviceStatus.Connecting, Link.Description);
			_worker.Start();
		}
		protected void Post(Action action)
		{
			lock (_gate) {
				if (_stopping)
					return;
				_queue.Enqueue(action);
				Monitor.Pulse(_gate);
			}
		}
		private void OnReceived(byte[] data)
		{
			Post(() => OnBytes(data));
		}
		/// <summary>A failed write closes the link, so the worker opens it again.</summary>
		protected void Send(byte[] data)
		{
			if (data == null || data.Length == 0)
				return;
			try {
				Link.Write(data);
			} catch (Exception) {
				CloseLink();
				throw;
			}
		}
		protected void SetStatus(DeviceStatus status, string text)
		{
			lock (_gate) {
				if (Status == status && StatusText == text || _stopping && status != DeviceStatus.Stopped)
					return;
				Status = status;
				StatusText = text;
			}
			try {
				StatusChanged?.Invoke(this, EventArgs.Empty);
			} catch (Exception e) {
				DeviceLog.Error("Device status handler", e);
			}
		}

		private void Run()
		{
			bool open = false;
			int retryMs = 0;
			var due = DateTime.UtcNow;
			while (true) {
				Action action = null;
				lock (_gate) {
					while (!_stopping && _queue.Count == 0) {
						var wait = (due - DateTime.UtcNow).TotalMilliseconds;
						if (wait <= 0)
							break;
						Monitor.Wait(_gate, (int)Math.Ceiling(wait));
					}
					if (_stopping)
						return;
					// Opening and idle ticks come first once due, so a busy queue cannot hold them off.
					if (_queue.Count > 0 && DateTime.UtcNow < due)
						action = _queue.Dequeue();
				}
				try {
					if (open && action == null && !Link.IsOpen) {
						open = false;
						throw new IOException("Connection lost");
					}
					if (action != null) {
						action();
					} else if (!open) {
						CloseLink();
						Link.Open();
						// Disposed while opening: the link is not kept.
						if (_stopping) {
							CloseLink();
							return;
						}
						open = true;
						retryMs = 0;
						SetStatus(DeviceStatus.Online, Link.Description);
						OnOpened();
						due = DateTime.UtcNow.AddMilliseconds(IdleIntervalMs);
					} else {
						OnIdle();
						due = DateTime.UtcNow.AddMilliseconds(IdleIntervalMs);
					}
				} catch (Exception e) {
					if (_stopping)
						return;
					// Work done while the link is down is lost; the status already says why.
					if (!open && action != null) {
						DeviceLog.Error(Setup.Role + ": " + Link.Description, e);
						continue;
					}
					Fail(e);
					if (!open || !Link.IsOpen) {
						open = false;
						CloseLink();
						retryMs = retryMs == 0 ? 1000 : Math.Min(MaxRetryMs, retryMs * 2);
						due = DateTime.UtcNow.AddMilliseconds(retryMs);
					} else if (action == null) {
						due = DateTime.UtcNow.AddMilliseconds(IdleIntervalMs);
					}
				}
			}
		}
		private void Fail(Exception e)
		{
			var status = e is ArgumentException || e is FormatException ? DeviceStatus.Error : DeviceStatus.NotConnected;
			if (Status != status || StatusText != e.Message)
				DeviceLog.Error(Setup.Role + ": " + Link.Description, e);
			SetStatus(status, e.Message);
			try {
				OnFailed();
			} catch (Exception x) {
				DeviceLog.Error(Setup.Role + ": " + Link.Description, x);
			}
		}
		private void CloseLink()
		{
			try {
				Link.Close();
			} catch (Exception) {
			}
		}

		/// <summary>Stops the worker (waiting up to two seconds for it) and closes the link.</summary>
		public void Dispose()
		{
			Thread worker;
			lock (_gate) {
				_stopping = true;
				_queue.Clear();
				Monitor.PulseAll(_gate);
				worker = _worker;
			}
			if (worker != null && worker != Thread.CurrentThread)
				worker.Join(2000);
			Link.Received -= OnReceived;
			CloseLink();
			try {
				Link.Dispose();
			} catch (Exception) {
			}
			SetStatus(DeviceStatus.Stopped, null);
		}
	}

	/// <summary>
	/// A device without a link or worker of its own (the host does the work); Online once
	/// started.
	/// </summary>
	public abstract class SimpleDevice : IDevice
	{
		protected SimpleDevice(DeviceSetup setup, string description)
		{
			Setup		= setup;
			StatusText	= description;
		}
		public DeviceSetup Setup		{get;}
		public string Name				=> Setup.Name;
		public DeviceStatus Status		{get; private set;}
		public string StatusText		{get;}
		public event EventHandler StatusChanged;

		public void Start()
		{
			SetStatus(DeviceStatus.Online);
		}
		public void Dispose()
		{
			SetStatus(DeviceStatus.Stopped);
		}
		private void SetStatus(DeviceStatus status)
		{
			if (Status == status)
				return;
			Status = status;
			try {
				StatusChanged?.Invoke(this, EventArgs.Empty);
			} catch (Exception e) {
				DeviceLog.Error("Device status handler", e);
			}
		}
	}
}
