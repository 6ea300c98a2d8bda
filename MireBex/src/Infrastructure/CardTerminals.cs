using System;
using System.Linq;
using MireBex.Core.Payments;
using MireBex.Devices;

namespace MireBex.Infrastructure
{
    /// <summary>The card terminal of this till, if one is set up.</summary>
    public static class CardTerminals
    {
        public static ICardTerminal Current => DeviceManager.CardTerminal;

        /// <summary>
        /// Whether payments of this method go through the terminal: its "method" setting names it
        /// (several may be listed, comma-separated).
        /// </summary>
        public static bool Handles(string method)
        {
            var terminal = Current;
            if (terminal == null || string.IsNullOrEmpty(method)) return false;
            return (terminal.Setup.Get("method") ?? "")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(m => string.Equals(m.Trim(), method, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Whether the payment reference carries a terminal's payment id.</summary>
        public static bool IsTerminalReference(string reference) =>
            CardTerminalReference.TryParse(reference, out _, out _);
    }
}
