/*
 * Carries card charge, refund and terminal-progress data, plus an exception that can hold an HTTP
 * status. It also writes and reads a bracketed "provider:payment" marker at the end of a sale-line
 * reference. Format appends the marker to the card text, TryParse reads both ids back from the
 * trailing marker, and Display removes it for printing.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace MireBex.Core.Payments
{
    public class CardChargeRequest
    {
        public decimal Amount { get; set; }
        public string Currency { get; set; }
        public string IdempotencyKey { get; set; }
        public string Note { get; set; }
        public string ReferenceId { get; set; }
    }

    public class CardChargeResult
    {
        public CardTerminalStatus Status { get; set; }
        public string PaymentId { get; set; }
        public string CardBrand { get; set; }
        public string Last4 { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Only the Approved status counts as approved; every other status reads false.
        /// </summary>
        public bool IsApproved { get { return Status == CardTerminalStatus.Approved; } }

        /// The receipt-friendly summary.
        public string CardText
        {
            get
            {
                // Null or empty parts are dropped, so brand "Visa" with Last4 "4242" gives "Visa
                // ****4242", and both null gives an empty string.
                return string.Join(" ", new[] { CardBrand, Last4 == null ? null : "****" + Last4 }
                    .Where(s => !string.IsNullOrEmpty(s)));
            }
        }
    }

    public class CardTerminalProgress
    {
        public CardTerminalStatus Status { get; set; }
        public string Detail { get; set; }
    }

    public class CardRefundRequest
    {
        public string PaymentId { get; set; }
        public decimal Amount { get; set; }
        public string Currency { get; set; }
        public string IdempotencyKey { get; set; }
        public string Reason { get; set; }
    }

    public class CardRefundResult
    {
        public bool Success { get; set; }
        public string RefundId { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// A card terminal error, with the HTTP status where there is one.
    /// </summary>
    public class CardTerminalException : Exception
    {
        public CardTerminalException(string message, Exception inner = null) : base(message, inner) { }
        public int HttpStatus { get; set; }
    }

    /// <summary>The reference stamped onto a sale line for a card payment.</summary>
    public static class CardTerminalReference
    {
        /// <summary>
        /// Matches only a marker at the very end of the text, along with the whitespace around it.
        /// The provider part allows letters, digits, '_', '.' and '-', and the id part is any run
        /// without ']' or whitespace. Matching ignores case.
        /// </summary>
        static readonly Regex Pattern = new Regex(@"\s*\[([a-z0-9_.-]+):([^\]\s]+)\]\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// Card text plus the provider's payment id.
        public static string Format(string providerId, CardChargeResult result)
        {
            string text = result.CardText;
            string marker = "[" + providerId + ":" + result.PaymentId + "]";
            // With no card text the marker stands alone, as "[sq:abc]"; otherwise the result is
            // "Visa ****4242 [sq:abc]".
            return string.IsNullOrEmpty(text) ? marker : text + " " + marker;
        }

        public static bool TryParse(string reference, out string providerId, out string paymentId)
        {
            // Both outputs are cleared first, so every false return leaves them null.
            providerId = paymentId = null;
            if (string.IsNullOrEmpty(reference)) return false;
            var m = Pattern.Match(reference);
            if (!m.Success) return false;
            providerId = m.Groups[1].Value;
            paymentId = m.Groups[2].Value;
            return true;
        }

        /// The reference without the machine part, for printing.
        public static string Display(string reference)
        {
            // Removing the marker turns "Visa ****4242 [sq:abc]" into "Visa ****4242"; text with
            // no trailing marker comes back unchanged.
            return string.IsNullOrEmpty(reference) ? reference : Pattern.Replace(reference, "");
        }
    }
}
