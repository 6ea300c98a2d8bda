/*
 * Lists promotions with a computed status, rule text, scope and period, and offers add, edit,
 * activate and delete actions per row. Load rebuilds the whole row list from the services on each
 * visit, after each toggle and after each successful delete. Row handlers find their promotion
 * through the clicked element's DataContext, which must be a Row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MireBex.Core.Models;
using MireBex.Infrastructure;

namespace MireBex.Views.Pages
{
    public partial class PromotionsPage : PageBase
    {
        public PromotionsPage() => InitializeComponent();

        public override void OnNavigatedTo() => Load();

        private void Load()
        {
            var today = DateTime.Today;
            // Category names are looked up once per load. ToDictionary throws if two categories
            // share an Id.
            var categories = AppHost.Services.Categories.GetAll().ToDictionary(c => c.Id, c => c.Name);
            // Checks run in order: inactive is "off" whatever the dates. Only the date part is
            // compared, so a promotion ending today is still "running", and an active one that
            // ended yesterday is "ended".
            var rows = AppHost.Services.Promotions.GetAll().Select(p => new Row
            {
                Promotion = p,
                Status = !p.Active ? "off"
                       : p.EndDate.HasValue && p.EndDate.Value.Date < today ? "ended"
                       : p.StartDate.HasValue && p.StartDate.Value.Date > today ? "scheduled" : "running",
                ScopeText = Scope(p, categories),
                PeriodText = Period(p)
            }).ToList();

            List.ItemsSource = rows;
            Empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>人が読むルール文。</summary>
        public static string Describe(Promotion p)
        {
            // "0.##" drops trailing zeros: 15.50 becomes "15.5" and 20.00 becomes "20".
            var valueText = p.Value.ToString("0.##", Loc.Culture);
            switch (p.Kind)
            {
                case "multi_buy":
                    return Loc.F("Promo.Rule.MultiBuy", p.Quantity, Loc.Money(p.Value));
                // A buy_get value of 100 or more is described as a free item. Below that, the
                // number itself is shown, so this guarded case must be tested before the plain
                // buy_get case.
                case "buy_get" when p.Value >= 100m:
                    return Loc.F("Promo.Rule.BuyGetFree", p.Quantity);
                case "buy_get":
                    return Loc.F("Promo.Rule.BuyGet", p.Quantity, valueText);
                case "percent_off":
                    return Loc.F("Promo.Rule.Percent", valueText);
                case "threshold":
                    return Loc.F("Promo.Rule.Threshold", Loc.Money(p.MinAmount), Loc.Money(p.Value));
                default:
                    // Unknown kinds show the raw kind string instead of a sentence.
                    return p.Kind;
            }
        }

        private static string Scope(Promotion p, Dictionary<string, string> categories)
        {
            // Threshold promotions always read as store-wide, whatever ids they carry.
            if (p.Kind == "threshold" || p.AppliesToAll) return Loc.T("Promo.Scope.All");
            // Ids with no matching category are dropped, so a stale id adds nothing.
            var parts = (p.CategoryIds ?? "").Split(',').Where(categories.ContainsKey).Select(id => categories[id]).ToList();
            // Empty pieces are not counted: a null or empty list gives 0, and "a,b" gives 2.
            var products = (p.ProductIds ?? "").Split(',').Count(s => s.Length > 0);
            if (products > 0) parts.Add(Loc.F("Promo.Scope.Products", products));
            // With no category names and no products, the scope shows a dash.
            return parts.Count == 0 ? "—" : string.Join(", ", parts);
        }

        private static string Period(Promotion p)
        {
            if (p.StartDate == null && p.EndDate == null) return Loc.T("Promo.NoEnd");
            // An open side shows "…": a start date with no end prints "date – …".
            return $"{p.StartDate?.ToString("d", Loc.Culture) ?? "…"} – {p.EndDate?.ToString("d", Loc.Culture) ?? "…"}";
        }

        private static Promotion Of(object sender) => ((Row)((FrameworkElement)sender).DataContext).Promotion;

        private void OnAdd(object sender, RoutedEventArgs e) => PromotionEditPage.Open(new Promotion());

        private void OnEdit(object sender, RoutedEventArgs e) => PromotionEditPage.Open(Of(sender));

        private void OnToggle(object sender, RoutedEventArgs e)
        {
            var p = Of(sender);
            // Writes the checkbox's new state. Load runs even if Try fails, so the checkbox snaps
            // back to the stored value.
            Prompt.Try(() => AppHost.Services.Promotions.SetActive(p.Id, ((CheckBox)sender).IsChecked == true));
            Load();
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            var p = Of(sender);
            if (!Prompt.Confirm(Loc.F("Promo.DeleteConfirm", p.Name), Loc.T("Common.Delete"))) return;
            // Only a successful delete reloads the list.
            if (Prompt.Try(() => AppHost.Services.Promotions.Delete(p.Id))) Load();
        }

        public class Row
        {
            public Promotion Promotion { get; set; }

            public string Status { get; set; }
            /// <summary>
            /// Computed on each read from the Status code, e.g. "running" reads
            /// Promo.Status.running.
            /// </summary>
            public string StatusText => Loc.T("Promo.Status." + Status);
            public string RuleText => PromotionsPage.Describe(Promotion);
            public string ScopeText { get; set; }
            public string PeriodText { get; set; }
        }
    }
}
