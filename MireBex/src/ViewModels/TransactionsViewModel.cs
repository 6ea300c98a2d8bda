/*
 * Lists sales and refunds for back-office work, filtered by period, kind, payment method and a
 * keyword. Each filter setter except Keyword calls Search, which resets the pager and runs Load.
 * Load fetches totals for the whole filtered set and sets the pager total from them. It then
 * fetches only the current page from the service through Query's limit and offset. Page changes
 * fetch just that page again, and ToCsv exports every matching row regardless of paging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MireBex.Core;
using MireBex.Core.Common;
using MireBex.Core.Models;
using MireBex.Core.Services;
using MireBex.Infrastructure;
using static MireBex.Core.Csv;

namespace MireBex.ViewModels
{
    /// <summary>
    /// The sales tab for back-office work: search by order number or product, filter by type and
    /// payment method, page through the result.
    /// </summary>
    public class TransactionsViewModel : BindableBase
    {
        private string _period = "today";
        private DateTime _customFrom = DateTime.Today;
        private DateTime _customTo = DateTime.Today;
        /// <summary>
        /// An empty kind or method is the "all" entry listed first in the option lists.
        /// </summary>
        private string _kind = "";
        private string _method = "";
        private string _search = "";
        private List<Sale> _sales = new List<Sale>();

        public Paging Paging { get; } = new Paging();

        /// <summary>
        /// Keys are the values stored in Kind, and values are the localized labels shown to the
        /// user.
        /// </summary>
        public List<KeyValuePair<string, string>> KindOptions { get; } =
            new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("", Loc.T("Sales.AllKinds")),
                new KeyValuePair<string, string>("sale", Loc.T("Sale.Kind.sale")),
                new KeyValuePair<string, string>("refund", Loc.T("Sale.Kind.refund"))
            };

        /// <summary>
        /// This list is filled in the constructor from the store's configured methods and
        /// currencies.
        /// </summary>
        public List<KeyValuePair<string, string>> MethodOptions { get; } =
            new List<KeyValuePair<string, string>>();

        public TransactionsViewModel()
        {
            MethodOptions.Add(new KeyValuePair<string, string>("", Loc.T("Sales.AllMethods")));
            // Configured methods come first, then one entry per foreign currency keyed by
            // PaymentMethod.Foreign of its code.
            foreach (var method in AppHost.Store.PaymentMethods)
                MethodOptions.Add(new KeyValuePair<string, string>(method, Loc.PaymentName(method)));
            // Each foreign currency is listed as a payment method of its own.
            foreach (var foreign in AppHost.Store.ForeignCurrencies)
                MethodOptions.Add(new KeyValuePair<string, string>(
                    PaymentMethod.Foreign(foreign.Code),
                    Loc.PaymentName(PaymentMethod.Foreign(foreign.Code))));
            // A page change only fetches that page; the totals keep their last values.
            Paging.Changed += LoadPage;
        }

        public string Period
        {
            get { return _period; }
            set
            {
                if (SetProperty(ref _period, value, nameof(Period)))
                {
                    RaisePropertyChanged(nameof(IsCustom));
                    Search();
                }
            }
        }

        public bool IsCustom
        {
            get { return _period == "custom"; }
        }

        public DateTime CustomFrom
        {
            get { return _customFrom; }
            // Unlike the reports screen, these setters re-run the search even when the period
            // isn't custom.
            set { if (SetProperty(ref _customFrom, value.Date, nameof(CustomFrom))) Search(); }
        }

        public DateTime CustomTo
        {
            get { return _customTo; }
            set { if (SetProperty(ref _customTo, value.Date, nameof(CustomTo))) Search(); }
        }

        public string Kind
        {
            get { return _kind; }
            set { if (SetProperty(ref _kind, value, nameof(Kind))) Search(); }
        }

        public string Method
        {
            get { return _method; }
            set { if (SetProperty(ref _method, value, nameof(Method))) Search(); }
        }

        public string Keyword
        {
            get { return _search; }
            // Typing doesn't search; null becomes empty, and the caller runs Search to apply the
            // keyword.
            set { SetProperty(ref _search, value ?? "", nameof(Keyword)); }
        }

        public List<Sale> Sales
        {
            get { return _sales; }
            private set { SetProperty(ref _sales, value, nameof(Sales)); }
        }

        public string NetSales { get; private set; }
        public string SaleCount { get; private set; }
        public string AverageTicket { get; private set; }
        public string Refunds { get; private set; }
        public string RefundCountText { get; private set; }

        public bool IsEmpty
        {
            get { return Sales.Count == 0; }
        }

        /// <summary>
        /// Every query is built from the current filters, with the period resolved to nullable from
        /// and exclusive-to bounds passed straight through.
        /// </summary>
        private SaleQuery Query(int limit, int offset = 0)
        {
            DateTime? from, toExclusive;
            Periods.Resolve(_period, _customFrom, _customTo, out from, out toExclusive);
            return new SaleQuery
            {
                Search = _search,
                From = from,
                To = toExclusive,
                Kind = _kind,
                PaymentMethod = _method,
                Limit = limit,
                Offset = offset
            };
        }

        public void Search()
        {
            // The pager is reset before Load because the filters changed the result set.
            Paging.Reset();
            Load();
        }

        public void Load()
        {
            // Totals come from a query with a limit of 1, and its Count sets how many pages the
            // pager offers.
            var t = AppHost.Services.Sales.Totals(Query(1));
            NetSales = Loc.Money(t.Net);
            SaleCount = t.SaleCount.ToString(Loc.Culture);
            AverageTicket = Loc.Money(t.AverageTicket);
            Refunds = Loc.Money(t.RefundAmount);
            RefundCountText = Loc.F("Sales.RefundCount", t.RefundCount);

            Paging.SetTotal(t.Count);
            LoadPage();
        }

        private void LoadPage()
        {
            // Only the current page is fetched, using the pager's size and offset.
            Sales = AppHost.Services.Sales.Find(Query(Paging.PageSize, Paging.Offset));
            foreach (var s in Sales)
                s.PaymentSummary = string.Join(", ",
                    s.Payments.Where(p => !p.IsChange).Select(p => p.Method).Distinct().Select(Loc.PaymentName));
            // This refreshes the totals strings and IsEmpty, which have no notifying setters.
            RaisePropertyChanged(null);
        }

        public string ToCsv()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("orderNumber,date,kind,status,subtotal,discount,tax,total,payments,member,cashier");
            // Unlike PaymentSummary, the payments column keeps every payment line, change
            // included, as method:amount separated by spaces.
            foreach (var s in AppHost.Services.Sales.Find(Query(int.MaxValue)))
                sb.AppendLine(Join(s.OrderNumber, s.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"), s.Kind, s.Status,
                    Num(s.Subtotal), Num(s.DiscountAmount), Num(s.TaxAmount), Num(s.TotalAmount),
                    string.Join(" ", s.Payments.Select(
                        p => p.Method + ":" + Num(p.Amount))), s.MemberName, s.OperatorName));
            return sb.ToString();
        }
    }
}
