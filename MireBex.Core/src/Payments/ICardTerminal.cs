using System;
using System.Threading;
using System.Threading.Tasks;
using MireBex.Core.Devices;

namespace MireBex.Core.Payments
{
	/// <summary>
	/// Where a card payment stands. Unknown comes first, so a result nobody filled in never
	/// reads as approved; Sending and Waiting are progress states.
	/// </summary>
	public enum CardTerminalStatus
	{
		Unknown,
		Sending,
		Waiting,
		Approved,
		Declined,
		Cancelled,
		Failed,
	}

	/// <summary>A card payment device: charges, refunds and a connection test.</summary>
	public interface ICardTerminal : IDevice
	{
		Task<CardChargeResult> ChargeAsync(CardChargeRequest request, IProgress<CardTerminalProgress> progress, CancellationToken cancel);
		Task<CardRefundResult> RefundAsync(CardRefundRequest request, CancellationToken cancel);
		/// <summary>Checks the terminal can take payments in the currency; returns the terminal's id.</summary>
		Task<string> TestAsync(string currencyCode, CancellationToken cancel);
	}
}
