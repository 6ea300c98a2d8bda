/*
 * Keeps one shared customer-display state and pushes every change to all displays that
 * DeviceManager lists. Each public call wraps a Core method in Safe. Each Core method builds a
 * state and ends in PublishCore, which stores it as Current and shows it on each display; a
 * failure on one display is logged and the others still get the state. ShowDue and ShowChange
 * start from a copy of Current, so cart lines and totals stay on screen while only the mode and
 * amounts change. ShowClosed and Resume work as a pair around _beforeClosed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MireBex.Core.Devices;
using MireBex.Core.Models;
using MireBex.Core.Pricing;
using MireBex.Infrastructure;

namespace MireBex.Devices
{
    public static class CustomerDisplayHub
    {
        /// <summary>
        /// Holds the state that was showing when the display entered Closed mode; it is null when
        /// nothing is saved and after Resume has restored it.
        /// </summary>
        private static CustomerDisplayState _beforeClosed;

        public static CustomerDisplayState Current { get; private set; } = CustomerDisplayState.Idle();

        public static void Publish(CustomerDisplayState state)
        {
            Safe(() => PublishCore(state));
        }

        // 写日志再继续推进——一次绘制失败绝不打断收银员操作
        private static void Safe(Action action)
        {
            try { action(); }
            catch (Exception ex) { Log.Error("Customer display", ex); }
        }

        private static void PublishCore(CustomerDisplayState state)
        {
            // A null state becomes Idle, so Current is never null and Copy can read it without a
            // check.
            Current = state ?? CustomerDisplayState.Idle();
            DeviceManager.RefreshLabels();
            foreach (var display in DeviceManager.Displays)
            {
                try
                {
                    display.Show(Current);
                }
                catch (Exception ex)
                {
                    Log.Error("Customer display", ex);
                }
            }
        }

        public static void ShowCart(Cart cart, CartTotals totals, CartLine lastTouched)
        {
            Safe(() => ShowCartCore(cart, totals, lastTouched));
        }

        private static void ShowCartCore(Cart cart, CartTotals totals, CartLine lastTouched)
        {
            if (cart == null || cart.IsEmpty)
            {
                // An empty or missing cart shows Idle instead of an item view.
                PublishCore(CustomerDisplayState.Idle());
                return;
            }
            // Highlights lastTouched only while it is still in the cart; otherwise it shows the
            // last line that is not an automatic deposit, and failing that the very last line. For
            // lines [milk, bottle deposit (auto)] with lastTouched null, milk is shown.
            var shown = lastTouched != null && cart.Lines.Contains(lastTouched)
                ? lastTouched
                : cart.Lines.LastOrDefault(l => !l.IsAutoDeposit) ?? cart.Lines.Last();
            var state = new CustomerDisplayState
            {
                Mode = DisplayMode.Item,
                LastItemName = shown.Name,
                LastItemQuantity = shown.Quantity,
                LastItemAmount = shown.LineTotal
            };
            state.Lines = cart.Lines.Select(l => new DisplayLine
            {
                Name = l.Name,
                Quantity = l.Quantity,
                UnitPrice = l.UnitPrice,
                Amount = l.LineTotal,
                IsWeighed = l.SoldByWeight,
                Unit = l.Unit,
                Promotion = l.PromotionText
            }).ToList();
            state.ItemCount = cart.ItemCount;
            // Missing totals show as zeros and an empty promotions list instead of failing.
            state.Subtotal = totals?.Subtotal ?? 0;
            state.Discount = totals?.Discount ?? 0;
            state.Promotions = totals?.Promotions.Select(p => new KeyValuePair<string, decimal>(p.Name, p.Amount)).ToList()
                ?? new List<KeyValuePair<string, decimal>>();
            state.OrderDiscount = totals?.OrderDiscount ?? 0;
            state.Tax = totals?.Tax ?? 0;
            state.Total = totals?.Total ?? 0;
            PublishCore(state);
        }

        public static void ShowDue(decimal total)
        {
            Safe(() => ShowDueCore(total));
        }

        private static void ShowDueCore(decimal total)
        {
            // The copy keeps the lines, totals and last item; only the mode and Total change.
            var state = Copy(Current);
            state.Mode = DisplayMode.Due;
            state.Total = total;
            PublishCore(state);
        }

        public static void ShowChange(decimal total, decimal paid, decimal change)
        {
            Safe(() => ShowChangeCore(total, paid, change));
        }

        private static void ShowChangeCore(decimal total, decimal paid, decimal change)
        {
            var state = Copy(Current);
            state.Mode = DisplayMode.Change;
            state.Total = total;
            state.Paid = paid;
            state.Change = change;
            PublishCore(state);
        }

        public static void ShowIdle()
        {
            Publish(CustomerDisplayState.Idle());
        }

        // ShowClosedCore 记住现状再让位；ResumeCore 恢复。
        public static void ShowClosed()
        {
            Safe(ShowClosedCore);
        }

        private static void ShowClosedCore()
        {
            // Saving only when the display is not already Closed keeps a second ShowClosed from
            // overwriting the saved state with the Closed screen itself.
            if (Current.Mode != DisplayMode.Closed) _beforeClosed = Current;
            PublishCore(new CustomerDisplayState { Mode = DisplayMode.Closed });
        }

        public static void Resume()
        {
            Safe(ResumeCore);
        }

        private static void ResumeCore()
        {
            if (Current.Mode != DisplayMode.Closed) return; // 不在停业中则不动
            // Falls back to Idle when nothing was saved, and then clears the saved state so it
            // cannot be restored twice.
            PublishCore(_beforeClosed ?? CustomerDisplayState.Idle());
            _beforeClosed = null;
        }

        private static CustomerDisplayState Copy(CustomerDisplayState s)
        {
            return new CustomerDisplayState
            {
                Mode = s.Mode,
                LastItemName = s.LastItemName,
                LastItemQuantity = s.LastItemQuantity,
                LastItemAmount = s.LastItemAmount,
                Lines = s.Lines,
                ItemCount = s.ItemCount,
                Subtotal = s.Subtotal,
                Discount = s.Discount,
                Promotions = s.Promotions,
                OrderDiscount = s.OrderDiscount,
                Tax = s.Tax,
                Total = s.Total,
                Paid = s.Paid,
                Change = s.Change
            };
        }
    }
}
