/*
 * Manages cash-drawer shifts per terminal: opening with a float, recording pay-ins, pay-outs and
 * no-sales against an open shift, building the Z report, and closing with a counted amount. Report
 * combines cash payments on the shift's sales and refunds, its cash movements, the sales summary
 * from ReportService and void totals from VoidService into a ShiftReport. Close takes that
 * report's ExpectedCash and stores it on the shift with the counted cash. Open refuses a terminal
 * that already has a shift with no ClosedAt.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using MireBex.Core.Data;
using MireBex.Core.Models;
using MireBex.Core.Pricing;

namespace MireBex.Core.Services {

    /// <summary>Cash drawer accounting for a shift: the cash taken, refunded, paid out
    /// and paid in, and what the drawer should hold.</summary>
    public class ShiftReport {
        public Shift Shift { get; set; }
        public SalesSummary Sales { get; set; }
        public decimal CashSales { get; set; }
        /// <summary>
        /// ExpectedCash adds this rather than subtracting it, so refunds lower the expected total
        /// only when their payment amounts are stored negative.
        /// </summary>
        public decimal CashRefunds { get; set; }
        public decimal PayIns { get; set; }
        public decimal PayOuts { get; set; }
        public int NoSaleCount { get; set; }
        public List<CashMovement> Movements { get; set; } = new List<CashMovement>();
        /// <summary>Voided carts and removed lines.</summary>
        public VoidSummary Voids { get; set; } = new VoidSummary();

        /// <summary>What the drawer should hold before it is counted.</summary>
        public decimal ExpectedCash {
            get {
                // Example: float 100, cash sales 250, refunds -20, pay-ins 30 and pay-outs 15 give
                // 100 + 250 - 20 + 30 - 15 = 345.
                return Shift.OpeningFloat + CashSales + CashRefunds + PayIns - PayOuts;
            }
        }
    }

    public class ShiftService {

        private readonly Database _db;
        private readonly ReportService _reports;
        private readonly VoidService _voids;


        public ShiftService( Database db, ReportService reports, VoidService voids ) {
            _db = db;
            _reports = reports;
            _voids = voids;
        }


        /// <summary>The terminal's open shift, or null when it has none.</summary>
        public Shift Current( string terminalId ) {
            // If several shifts are open on the terminal, the most recently opened is returned.
            return _db.Run( cn => cn.QueryFirstOrDefault<Shift>(
                "SELECT * FROM shifts WHERE TerminalId = @terminalId AND ClosedAt IS NULL " +
                "ORDER BY OpenedAt DESC LIMIT 1", new { terminalId } ) );
        }


        public Shift Get( string id ) {
            return _db.Run( cn => Crud.Get<Shift>( cn, id ) );
        }


        /// <summary>The drawer float the terminal last had, to offer as the default at open.</summary>
        public decimal LastFloat( string terminalId ) {
            // Uses the terminal's most recent shift whether open or closed; a terminal with no
            // shifts gets 0.
            return _db.Run( cn => cn.ExecuteScalar<decimal?>(
                "SELECT OpeningFloat FROM shifts WHERE TerminalId = @terminalId " +
                "ORDER BY OpenedAt DESC LIMIT 1", new { terminalId } ) ) ?? 0m;
        }


        public Shift Open( string terminalId, string terminalName, decimal openingFloat,
            User user ) {

            // A zero float is allowed; only negatives are refused.
            if ( openingFloat < 0m )
                throw new BusinessException( "Error.InvalidAmount" );
            return _db.InTransaction( ( cn, tx ) => {
                // The open-shift count and the insert run in one transaction.
                long open = cn.ExecuteScalar<long>(
                    "SELECT COUNT(*) FROM shifts WHERE TerminalId = @terminalId AND ClosedAt IS NULL",
                    new { terminalId }, tx );
                if ( open > 0L )
                    throw new BusinessException( "Error.ShiftAlreadyOpen" );

                // The float is rounded with Money.Round; a null user leaves the opener fields
                // null.
                var shift = new Shift {
                    TerminalId = terminalId,
                    TerminalName = terminalName.NullIfBlank(),
                    OpeningFloat = Money.Round( openingFloat ),
                    OpenedById = user?.Id,
                    OpenedByName = user?.Name
                };
                Crud.Insert( cn, shift, tx );
                return shift;
            } );
        }


        /// <summary>Records a pay-in, a pay-out or a no-sale drawer opening — any direct
        /// adjustment to what the drawer holds, audited.</summary>
        public CashMovement AddMovement( string shiftId, string kind, decimal amount,
            string reason, User user ) {

            // For a no-sale any amount passed is replaced by 0; every other kind must still be
            // positive after rounding.
            amount = Money.Round( kind == "no_sale" ? 0m : amount );   // nothing changes hands on a no-sale
            if ( kind != "no_sale" && amount <= 0m )
                throw new BusinessException( "Error.InvalidAmount" );
            // Only pay-outs need a reason; pay-ins and no-sales may have none.
            if ( kind == "pay_out" && reason.IsBlank() )
                throw new BusinessException( "Error.ReasonRequired" );

            return _db.InTransaction( ( cn, tx ) => {
                Shift shift = Crud.Get<Shift>( cn, shiftId, tx );
                // A missing shift and a closed one are refused alike, checked in the same
                // transaction as the insert.
                if ( shift == null || !shift.IsOpen )
                    throw new BusinessException( "Error.ShiftNotOpen" );

                var movement = new CashMovement {
                    ShiftId = shiftId,
                    Kind = kind,
                    Amount = amount,
                    Reason = StringExtensions.Truncate( reason.NullIfBlank(), 500 ),
                    OperatorId = user?.Id,
                    OperatorName = user?.Name
                };
                Crud.Insert( cn, movement, tx );
                return movement;
            } );
        }


        /// <summary>The shift so far, for the Z report.</summary>
        public ShiftReport Report( string shiftId ) {
            // A missing shift raises ShiftNotOpen, but a closed shift still gets a report here.
            Shift shift = Get( shiftId ) ?? throw new BusinessException( "Error.ShiftNotOpen" );
            return _db.Run( cn => {
                // Sums cash payments per sale kind into Sale objects that carry only Kind and
                // TotalAmount; payments by other methods are left out.
                List<Sale> cash = cn.Query<Sale>(
                    "SELECT s.Kind, SUM(p.Amount) AS TotalAmount " +
                    "FROM sale_payments p JOIN sales s ON s.Id = p.SaleId " +
                    "WHERE s.ShiftId = @id AND p.Method = @cash GROUP BY s.Kind",
                    new { id = shiftId, cash = "cash" } ).AsList();
                List<CashMovement> movements = cn.Query<CashMovement>(
                    "SELECT * FROM cash_movements WHERE ShiftId = @id ORDER BY CreatedAt",
                    new { id = shiftId } ).AsList();
                return new ShiftReport {
                    Shift = shift,
                    Sales = _reports.ShiftSummary( shift ),
                    CashSales = cash.Where( r => r.Kind == "sale" ).Sum( r => r.TotalAmount ),
                    CashRefunds = cash.Where( r => r.Kind == "refund" ).Sum( r => r.TotalAmount ),
                    PayIns = movements.Where( m => m.Kind == "pay_in" ).Sum( m => m.Amount ),
                    PayOuts = movements.Where( m => m.Kind == "pay_out" ).Sum( m => m.Amount ),
                    NoSaleCount = movements.Count( m => m.Kind == "no_sale" ),
                    Movements = movements,
                    Voids = _voids.Summarize( _voids.Find( new VoidQuery { ShiftId = shiftId } ) )
                };
            } );
        }


        /// <summary>Closes the shift, recording what the cashier counted — and where the
        /// drawer was short or over — then returns the report including it.</summary>
        public ShiftReport Close( string shiftId, decimal countedCash, string notes, User user ) {
            if ( countedCash < 0m )
                throw new BusinessException( "Error.InvalidAmount" );
            // Building the report first also checks that the shift exists; closing an already
            // closed shift then fails on IsOpen.
            ShiftReport report = Report( shiftId );
            if ( !report.Shift.IsOpen )
                throw new BusinessException( "Error.ShiftNotOpen" );

            Shift shift = report.Shift;
            shift.ClosedAt = Clock.Now;
            shift.ClosedById = user?.Id;
            shift.ClosedByName = user?.Name;
            // The expected amount is fixed at close; comparing CountedCash with it gives the
            // shortfall or overage, e.g. expected 345 and counted 340 is 5 short.
            shift.ExpectedCash = report.ExpectedCash;
            shift.CountedCash = Money.Round( countedCash );
            shift.Notes = StringExtensions.Truncate( notes.NullIfBlank(), 1000 );
            // Only the shift row is written; the report itself is not stored.
            _db.Run( cn => Crud.Update( cn, shift ) );
            // Only the summary's end time is set to the close time; its figures were computed in
            // Report before the update.
            report.Sales.To = shift.ClosedAt.Value;
            return report;
        }


        /// <summary>Shifts opened in a date range, newest first.</summary>
        public List<Shift> Find( DateTime from, DateTime to ) {
            // Filters on OpenedAt, with from inclusive and to exclusive.
            return _db.Run( cn => cn.Query<Shift>(
                "SELECT * FROM shifts WHERE OpenedAt >= @from AND OpenedAt < @to " +
                "ORDER BY OpenedAt DESC", new { from, to } ).AsList() );
        }
    }
}
