// STAND-IN for a card terminal. A card terminal is a payment device that cannot be had here, so
// this driver ("card.standin") takes the place of one: it reads no card and moves no money. It
// keeps its own ledger in memory for the life of the process: a charge is approved with a new
// payment id, a repeated idempotency key gives back the first result, and a refund is accepted
// only for a payment in the ledger and up to what is left of it. Registered by DeviceFactory
// like the other drivers; its profile is defaults/devices/card.standin.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using MireBex.Core.Devices;

namespace MireBex.Core.Payments
{
	public class CardTerminalStandIn : SimpleDevice, ICardTerminal
	{
		public const string DriverId = "card.standin";

		sealed class Payment
		{
			public decimal Amount, Refunded;
			public string Currency;
		}
		// Shared by every instance, as a terminal's ledger outlives a reconnect.
		static readonly object Gate = new object();
		static readonly Dictionary<string, Payment> Payments = new Dictionary<string, Payment>();
		static readonly Dictionary<string, CardChargeResult> ChargesByKey = new Dictionary<string, CardChargeResult>();
		static readonly Dictionary<string, CardRefundResult> RefundsByKey = new Dictionary<string, CardRefundResult>();
		static readonly string TerminalId = "standin-" + Guid.NewGuid().ToString("N").Substring(0, 8);

		public CardTerminalStandIn(DeviceSetup setup) : base(setup, "Stand-in " + TerminalId)
		{
		}

		/// <summary>
		/// Runs off the caller's thread, so the progress reports reach the caller before the result.
		/// Only approved charges are kept under their key; anything else may be tried again.
		/// </summary>
		public Task<CardChargeResult> ChargeAsync(CardChargeRequest request, IProgress<CardTerminalProgress> progress, CancellationToken cancel)
		{
			return Task.Run(() => {
				progress?.Report(new CardTerminalProgress {Status = CardTerminalStatus.Sending});
				lock (Gate) {
					CardChargeResult done;
					if (request.IdempotencyKey != null && ChargesByKey.TryGetValue(request.IdempotencyKey, out done))
						return done;
				}
				progress?.Report(new CardTerminalProgress {Status = CardTerminalStatus.Waiting});
				if (cancel.IsCancellationRequested)
					return new CardChargeResult {Status = CardTerminalStatus.Cancelled, Message = "Cancelled at the register"};
				if (request.Amount <= 0)
					return new CardChargeResult {Status = CardTerminalStatus.Declined, Message = "The amount must be above zero"};
				if (string.IsNullOrWhiteSpace(request.Currency))
					return new CardChargeResult {Status = CardTerminalStatus.Failed, Message = "No currency given"};
				lock (Gate) {
					CardChargeResult done;
					if (request.IdempotencyKey != null && ChargesByKey.TryGetValue(request.IdempotencyKey, out done))
						return done;
					var id = "pay_" + Guid.NewGuid().ToString("N");
					Payments[id] = new Payment {Amount = request.Amount, Currency = request.Currency};
					var result = new CardChargeResult {Status = CardTerminalStatus.Approved, PaymentId = id};
					if (request.IdempotencyKey != null)
						ChargesByKey[request.IdempotencyKey] = result;
					return result;
				}
			});
		}

		/// <summary>Only refunds that went through are kept under their key.</summary>
		public Task<CardRefundResult> RefundAsync(CardRefundRequest request, CancellationToken cancel)
		{
			return Task.Run(() => {
				lock (Gate) {
					CardRefundResult done;
					if (request.IdempotencyKey != null && RefundsByKey.TryGetValue(request.IdempotencyKey, out done))
						return done;
					Payment payment;
					if (request.PaymentId == null || !Payments.TryGetValue(request.PaymentId, out payment))
						return new CardRefundResult {Message = "Unknown payment " + request.PaymentId};
					if (request.Amount <= 0)
						return new CardRefundResult {Message = "The amount must be above zero"};
					if (request.Currency != null && !string.Equals(request.Currency, payment.Currency, StringComparison.OrdinalIgnoreCase))
						return new CardRefundResult {Message = "The payment was taken in " + payment.Currency};
					var left = payment.Amount - payment.Refunded;
					if (request.Amount > left)
						return new CardRefundResult {Message = "Only " + left.ToString(CultureInfo.InvariantCulture) + " is left to refund on this payment"};
					payment.Refunded += request.Amount;
					var result = new CardRefundResult {Success = true, RefundId = "ref_" + Guid.NewGuid().ToString("N")};
					if (request.IdempotencyKey != null)
						RefundsByKey[request.IdempotencyKey] = result;
					return result;
				}
			});
		}

		public Task<string> TestAsync(string currencyCode, CancellationToken cancel)
		{
			if (string.IsNullOrWhiteSpace(currencyCode))
				throw new CardTerminalException("No currency given");
			return Task.FromResult(TerminalId);
		}
	}
}
