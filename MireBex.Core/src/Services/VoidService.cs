/*
 * Writes void_logs rows and reads and totals them. Find builds its WHERE clause from whichever
 * VoidQuery filters are set and pages the result; Summarize totals any list of rows overall, by
 * cashier and by kind, as ShiftService does with a shift's voids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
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
        /// The page size used when a caller sets none.
        /// </summary>
        public int Limit { get; set; } = 2000;
    }


    /// <summary>Totals of voided carts and removed lines, by cashier and by kind.</summary>
    public class VoidSummary {
        public int Count { get; set; }
        public decimal Amount { get; set; }
        public List<AmountRow> ByCashier { get; set; } = new List<AmountRow>();
        public List<AmountRow> ByKind { get; set; } = new List<AmountRow>();
    }

    /// <summary>Audit of voided carts, removed lines and price changes.</summary>
    public class VoidService {

        private readonly Database _db;


        public VoidService( Database db ) {
            _db = db;
        }


        public void Add( VoidLog log ) {
            _db.Run( cn => Crud.Insert( cn, log ) );
        }


        /// <summary>Voids in the query's range (From inclusive, To exclusive), oldest first.</summary>
        public List<VoidLog> Find( VoidQuery q ) {
            // Starting from an always-true condition lets every filter be appended with " AND".
            string where = "1 = 1";
            if ( q.From != null ) where += " AND CreatedAt >= @From";
            if ( q.To != null ) where += " AND CreatedAt < @To";
            if ( !q.ShiftId.IsBlank() ) where += " AND ShiftId = @ShiftId";
            if ( !q.Search.IsBlank() )
                where += " AND (ProductName LIKE @like ESCAPE '!' OR OperatorName LIKE @like ESCAPE '!')";
            string sql = "SELECT * FROM void_logs WHERE " + where + " ORDER BY CreatedAt LIMIT @limit OFFSET @offset";
            // Every parameter is passed whatever filters are set; Limit is clamped to at least 1
            // and Offset to at least 0, e.g. Limit 0 returns one row.
            return _db.Run( cn => cn.Query<VoidLog>( sql, new {
                q.From, q.To, q.ShiftId, like = q.Search.ToLikePattern(),
                limit = Math.Max( 1, q.Limit ), offset = Math.Max( 0, q.Offset ) } ).AsList() );
        }


        public VoidSummary Summarize( IEnumerable<VoidLog> rows ) {
            var list = rows.ToList();
            return new VoidSummary {
                Count = list.Count,
                Amount = list.Sum( v => v.Amount ),
                ByCashier = Group( list, v => v.OperatorName ?? "-" ),
                ByKind = Group( list, v => v.Kind )
            };
        }


        private static List<AmountRow> Group( List<VoidLog> rows, Func<VoidLog, string> key ) {
            // Each group sums quantity and amount and counts its rows; groups are ordered by
            // amount, largest first, and groups with equal amounts keep the order in which their
            // first row appeared.
            return rows.GroupBy( key )
                .Select( g => new AmountRow {
                    Name = g.Key,
                    Quantity = g.Sum( v => v.Quantity ),
                    Amount = g.Sum( v => v.Amount ),
                    Count = g.Count()
                } )
                .OrderByDescending( r => r.Amount ).ToList();
        }
    }
}
