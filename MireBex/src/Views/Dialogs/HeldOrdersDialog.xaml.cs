/*
 * Lists the held orders and lets the user restore one by id or delete one. Reload rebuilds the
 * rows from the held-order store each time it is called, which keeps the list current after a
 * delete. Each saved cart is read back only to build the title and a preview. Pick returns the
 * chosen id, or null when the dialog is not accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MireBex.Core.Models;
using MireBex.Core.Pricing;
using MireBex.Infrastructure;

namespace MireBex.Views.Dialogs
{
    public partial class HeldOrdersDialog
    {
        public HeldOrdersDialog()
        {
            InitializeComponent();
            Reload();
        }

        public string SelectedId { get; private set; }

        public static string Pick()
        {
            var d = new HeldOrdersDialog();
            return d.ShowModal() ? d.SelectedId : null;
        }

        private void Reload()
        {
            // The label "Order N" comes from the index in this list, so it can change after a
            // delete; Id is what identifies the order.
            var orders = AppHost.Services.HeldOrders.GetAll();
            var rows = new List<Row>();
            for (var i = 0; i < orders.Count; i++)
            {
                var o = orders[i];
                Cart cart;
                var corrupted = false;
                // A cart that fails to parse still gets a row, with an empty cart and a corrupted
                // marker, so it can still be deleted. A null result also becomes an empty cart,
                // but it is not marked.
                try { cart = MireBex.Core.Json.Deserialize<Cart>(o.CartJson) ?? new Cart(); }
                catch (Exception) { cart = new Cart(); corrupted = true; }

                var preview = cart.Lines.Take(3)
                    .Select(l => l.Name + " × " + Loc.Qty(l.Quantity)).ToList();
                // Shows the first three lines and then a count of the rest; five lines give three
                // names plus "2 more".
                if (cart.Lines.Count > 3) preview.Add(Loc.F("Held.MoreItems", cart.Lines.Count - 3));

                rows.Add(new Row
                {
                    Id = o.Id,
                    Title = Loc.F("Held.OrderN", i + 1)
                        + (string.IsNullOrEmpty(cart.MemberName) ? "" : " · " + cart.MemberName)
                        + (corrupted ? " · " + Loc.T("Held.Corrupted") : ""),
                    Subtitle = Loc.F("Held.Items", Loc.Qty(o.ItemCount)) + " · " + o.CreatedAt.ToString("g", Loc.Culture) + " · " + o.OperatorName,
                    Total = o.Total,
                    Preview = preview,
                });
            }
            List.ItemsSource = rows;
            EmptyState.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnRestore(object sender, RoutedEventArgs e)
        {
            SelectedId = ((Row)((FrameworkElement)sender).DataContext).Id;
            Accept();
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            if (!Prompt.Confirm(Loc.T("Held.DeleteConfirm"))) return;
            // Take removes the order and returns it. Its lines are logged only when something was
            // actually removed, and the list is reloaded either way.
            var removed = AppHost.Services.HeldOrders.Take(((Row)((FrameworkElement)sender).DataContext).Id);
            if (removed != null) VoidLogger.Lines("delete_held", removed.Lines);
            Reload();
        }

        /// <summary>
        /// A display row for the list, bound through each item's DataContext by the restore and
        /// delete handlers.
        /// </summary>
        public class Row
        {
            public string Id { get; set; }
            public string Title { get; set; }
            public string Subtitle { get; set; }
            public decimal Total { get; set; }
            public List<string> Preview { get; set; }
        }
    }
}
