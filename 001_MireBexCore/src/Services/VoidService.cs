using System;
using System.Collections.Generic;
using MireBex.Core.Data;
using MireBex.Core.Models;

namespace MireBex.Core.Services {
    /// <summary>Which voids to return. Leaving a bound null leaves that end open.</summary>
    public class VoidQuery {
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
        public string ShiftId { get; set; }
        public string Search { get; set; }
        public int Offset { get; set; }
        /// <summary>
        /// Results default to at most 2000 rows; Offset pages past them.
        /// </summary>
        public int Limit { get; set; } = 2000;
    }


    /// <summary>Totals of voided carts and removed lines, by cashier and by kind.</summary>
    public class VoidSummary {
        /// <summary>
        /// Count and Amount cover voided carts and removed lines together; ByCashier and ByKind
        /// split the same totals.
        /// </summary>
        public int Count { get; set; }
        public decimal Amount { get; set; }
        public List<AmountRow> ByCashier { get; set; } = new List<AmountRow>();
        public List<AmountRow> ByKind { get; set; } = new List<AmountRow>();
    }
}
