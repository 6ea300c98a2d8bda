/*
 * Code-behind for the point-of-sale page. It routes search, product tile clicks and keyboard
 * shortcuts into a PosViewModel, and uses dialogs to ask for an age confirmation, a weight or an
 * open price before a product is added. Cart edits, holds, restores, discounts and member choice
 * all go through the view model, and after almost every action focus goes back to the search box
 * so the next scan lands there. Charging hands the cart to a full-screen PaymentView, whose
 * callback either starts a new sale or republishes the unchanged cart to the customer display.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MireBex.Core.Models;
using MireBex.Core.Pricing;
using MireBex.Infrastructure;
using MireBex.ViewModels;
using MireBex.Views.Dialogs;

namespace MireBex.Views.Pages
{
    public partial class PosPage : PageBase
    {
        /// <summary>
        /// Created once per page instance and also used as DataContext, so cart state lives as long
        /// as this page object does.
        /// </summary>
        private readonly PosViewModel _vm = new PosViewModel();
        /// <summary>
        /// Set on first navigation so the deferred shift check is queued only once per page
        /// instance; OnCharge still checks the shift on its own.
        /// </summary>
        private bool _shiftAsked;
        /// <summary>
        /// Culture code the cart list was last rendered with, compared on each navigation to detect
        /// a language switch.
        /// </summary>
        private string _culture = Loc.CurrentCode;

        public PosPage()
        {
            InitializeComponent();
            DataContext = _vm;
            // Only changes to Member update the label; every other property notification is
            // ignored here.
            _vm.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(PosViewModel.Member))
                {
                    UpdateMemberText();
                }
            };
            // Only additions scroll the cart to the end, so removals and resets leave the scroll
            // position alone.
            _vm.Lines.CollectionChanged += (s, e) =>
            {
                if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                {
                    CartScroller.ScrollToEnd();
                }
            };
            UpdateMemberText();
        }

        public override void OnNavigatedTo()
        {
            // Reloads view model data every time the page is shown, before the label and drawer
            // button are updated.
            _vm.Load();
            // Items.Refresh re-renders the existing cart rows so text formatted with the old
            // culture is redone after a language change.
            if (_culture != Loc.CurrentCode)
            {
                _culture = Loc.CurrentCode;
                CartList.Items.Refresh();
            }
            UpdateMemberText();
            // The drawer button shows when either drawer tracking is on or the receipt service can
            // open a drawer.
            DrawerButton.Visibility = Register.TrackCashDrawer || ReceiptService.CanOpenDrawer
                ? Visibility.Visible : Visibility.Collapsed;
            if (!_shiftAsked)
            {
                _shiftAsked = true;
                // Background priority defers the shift prompt until the page has been shown, and
                // focus is restored once that prompt returns.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Register.EnsureShift();
                    FocusSearch();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            // Also focuses the search box directly for the navigations where no shift prompt is
            // queued.
            FocusSearch();
        }

        /// <summary>Whether navigation may leave while a cart is open; holds it when confirmed.</summary>
        public bool CanLeaveWithCart()
        {
            if (_vm.IsCartEmpty)
            {
                return true;
            }
            if (!Prompt.Confirm(Loc.T("Pos.LeaveWithCart"), Loc.T("Pos.Hold"), false, Loc.T("Pos.Hold")))
            {
                return false;
            }
            // The cart is held rather than discarded before leaving is allowed.
            _vm.Hold();
            return true;
        }

        /// <summary>
        /// Holds quietly, with no prompt, toast or member label update, unlike OnHold.
        /// </summary>
        public void HoldIfNotEmpty()
        {
            if (!_vm.IsCartEmpty)
            {
                _vm.Hold();
            }
        }

        private void FocusSearch()
        {
            // Input priority lets queued render and loaded work finish first; both calls give the
            // box logical focus and keyboard focus.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SearchBox.Focus();
                Keyboard.Focus(SearchBox);
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void UpdateMemberText()
        {
            // The localized placeholder appears when there is no member or the member's FullName
            // is null.
            MemberText.Text = _vm.Member?.FullName ?? Loc.T("Pos.Member");
        }

        public override void OnShortcutKey(KeyEventArgs e)
        {
            // F8 only holds a non-empty cart, but the key is marked handled either way; unlisted
            // keys are never marked handled.
            switch (e.Key)
            {
                case Key.F12:
                    OnCharge(this, null);
                    e.Handled = true;
                    break;
                case Key.F9:
                    OnCashDrawer(this, null);
                    e.Handled = true;
                    break;
                case Key.F8:
                    if (!_vm.IsCartEmpty)
                    {
                        OnHold(this, null);
                    }
                    e.Handled = true;
                    break;
                default:
                    // Typing keys pressed outside any TextBox move focus to the search box.
                    if (!(Keyboard.FocusedElement is TextBox) && IsTypingKey(e.Key))
                    {
                        SearchBox.Focus();
                    }
                    break;
            }
        }

        private static bool IsTypingKey(Key key)
        {
            // Relies on the WPF Key enum listing D0–D9 then A–Z, and NumPad0–NumPad9, as unbroken
            // ranges.
            return (key >= Key.D0 && key <= Key.Z) || (key >= Key.NumPad0 && key <= Key.NumPad9)
                || key == Key.OemMinus || key == Key.OemPeriod || key == Key.Multiply || key == Key.Decimal;
        }

        private void OnSearchKeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter runs a search; other keys are left for the text box.
            if (e.Key != Key.Return)
            {
                return;
            }
            e.Handled = true;
            // Read before Search runs, so the not-found warning shows the text exactly as it was
            // typed.
            var typed = _vm.SearchText;
            switch (_vm.Search(out var hit))
            {
                case PosViewModel.SearchResult.NotFound:
                    Toast.Warning(Loc.F("Pos.ProductNotFound", typed));
                    // Selecting the failed text lets the next scan or keystroke replace it.
                    SearchBox.SelectAll();
                    break;
                case PosViewModel.SearchResult.Inactive:
                    Toast.Warning(Loc.F("Pos.ProductInactive", hit.Product.Name));
                    SearchBox.SelectAll();
                    break;
                case PosViewModel.SearchResult.Added:
                    AddToCart(hit);
                    ProductScroller.ScrollToTop();
                    break;
            }
        }

        /// <summary>
        /// Runs age check, then weight, then open price, then the add; a cancelled or invalid
        /// dialog ends the method without adding and refocuses search.
        /// </summary>
        private void AddToCart(ScanHit hit)
        {
            var product = hit.Product;
            var quantity = hit.Quantity;
            if (_vm.Cart.NeedsAgeCheck(product))
            {
                var years = product.EffectiveMinAge;
                // For an 18+ product, since is today's date 18 years back, shown in the culture's
                // long date format ("D").
                var since = System.DateTime.Today.AddYears(-years);
                if (!Prompt.Confirm(Loc.F("Age.Message", product.Name, years,
                        since.ToString("D", Loc.Culture)),
                    Loc.F("Age.Title", years), false, Loc.F("Age.Confirm", years)))
                {
                    FocusSearch();
                    return;
                }
                // The confirmed age level is recorded on the cart and logged with the current
                // user.
                _vm.Cart.AgeVerified = years;
                Log.Info($"Age {years}+ confirmed by {AppHost.CurrentUser?.Username} for {product.Name}");
            }
            // Weight is asked for only when the item is sold by weight and the scan carried no
            // quantity; a blank unit falls back to "kg".
            if (product.SoldByWeight && !hit.QuantityGiven)
            {
                var unit = string.IsNullOrWhiteSpace(product.Unit) ? "kg" : product.Unit;
                var weighed = NumberPadDialog.AskWeight(
                    Loc.F("Pos.EnterWeight", product.Name, unit), unit);
                // Cancel (null) and zero or negative weights both abort.
                if (weighed == null || weighed.Value <= 0)
                {
                    FocusSearch();
                    return;
                }
                quantity = weighed.Value;
            }
            var price = hit.LabelPrice;
            // A label price wins; the open-price prompt appears only when there is none, and
            // cancel or a non-positive price aborts.
            if (price == null && product.IsOpenPrice)
            {
                price = NumberPadDialog.Ask(Loc.F("Pos.EnterPrice", product.Name), 0, 2);
                if (price == null || price <= 0)
                {
                    FocusSearch();
                    return;
                }
            }
            // merge is false whenever the quantity came from the scale or the price came from a
            // label.
            var exact = product.SoldByWeight || hit.LabelPrice != null;
            // A false result is reported as out of stock; isLabel is passed separately because
            // exact is also true for weighed items.
            if (!_vm.AddProduct(product, quantity, price, merge: !exact, isLabel: hit.LabelPrice != null))
            {
                Toast.Warning(Loc.T("Pos.OutOfStock"));
            }
            FocusSearch();
        }

        private void OnProductClick(object sender, RoutedEventArgs e)
        {
            // The tile's DataContext is a ProductTile; the hit leaves every other ScanHit member
            // at its default, so a click goes through the same prompts as a bare scan.
            var tile = (ProductTile)((FrameworkElement)sender).DataContext;
            AddToCart(new ScanHit { Product = tile.Product });
        }

        private void OnLoadMore(object sender, RoutedEventArgs e) => _vm.LoadMore();

        private void OnScrollCategories(object sender, RoutedEventArgs e)
        {
            // The button Tag holds a signed integer string, so "-1" scrolls 240 units left and "1"
            // scrolls 240 right; a non-numeric Tag makes int.Parse throw.
            var step = 240;
            CategoryScroller.ScrollToHorizontalOffset(
                CategoryScroller.HorizontalOffset + step * int.Parse((string)((Button)sender).Tag));
        }

        private void OnCategoryWheel(object sender, MouseWheelEventArgs e)
        {
            // Delta is subtracted, so a wheel notch down (Delta -120) scrolls 120 units right;
            // handling the event stops the parent from scrolling too.
            CategoryScroller.ScrollToHorizontalOffset(CategoryScroller.HorizontalOffset - e.Delta);
            e.Handled = true;
        }

        private static CartLine LineOf(object sender) => (CartLine)((FrameworkElement)sender).DataContext;

        private void OnIncrease(object sender, RoutedEventArgs e)
        {
            var line = LineOf(sender);
            // Raising the quantity by one can be refused, which shows the out-of-stock warning.
            if (!_vm.SetQuantity(line, line.Quantity + 1))
            {
                Toast.Warning(Loc.T("Pos.OutOfStock"));
            }
            FocusSearch();
        }

        private void OnDecrease(object sender, RoutedEventArgs e)
        {
            var line = LineOf(sender);
            // The result is not checked here, so decreasing never shows a warning.
            _vm.SetQuantity(line, line.Quantity - 1);
            FocusSearch();
        }

        private void OnRemove(object sender, RoutedEventArgs e)
        {
            _vm.RemoveLine(LineOf(sender));
            FocusSearch();
        }

        private void OnEditQuantity(object sender, RoutedEventArgs e)
        {
            var line = LineOf(sender);
            var qty = NumberPadDialog.Ask(Loc.T("Pos.EditQuantity"), line.Quantity, 3);
            // Cancel returns null and leaves the line unchanged; a refused quantity shows the
            // out-of-stock warning.
            if (qty != null && !_vm.SetQuantity(line, qty.Value))
            {
                Toast.Warning(Loc.T("Pos.OutOfStock"));
            }
            FocusSearch();
        }

        private void OnEditPrice(object sender, RoutedEventArgs e)
        {
            var line = LineOf(sender);
            // Deposit lines and a missing DataContext end here without changing focus.
            if (line == null || line.IsDeposit)
            {
                return;
            }
            // The permission check runs before the price dialog opens, so a denied user never sees
            // it.
            if (!Register.CanChangePrice)
            {
                Toast.Warning(Loc.T("Pos.PriceChangeDenied"));
                FocusSearch();
                return;
            }
            var price = NumberPadDialog.Ask(Loc.F("Pos.ChangePrice", line.Name), line.UnitPrice, 2);
            if (price != null)
            {
                _vm.SetPrice(line, price.Value);
                // Each accepted price change is logged with the line name, the new price and the
                // user.
                Log.Info($"Price of {line.Name} changed to {price.Value} by {AppHost.CurrentUser?.Username}");
            }
            FocusSearch();
        }

        private void OnHold(object sender, RoutedEventArgs e)
        {
            _vm.Hold();
            // The member label is redrawn from whatever member the view model has after holding.
            UpdateMemberText();
            Toast.Success(Loc.T("Pos.OrderHeld"));
            FocusSearch();
        }

        private void OnShowHeld(object sender, RoutedEventArgs e)
        {
            // Pick returns null on cancel; if Restore fails, the chosen held order could not be
            // restored and an error is shown.
            var id = HeldOrdersDialog.Pick();
            if (id != null)
            {
                if (_vm.Restore(id))
                {
                    UpdateMemberText();
                }
                else
                {
                    Toast.Error(Loc.T("Held.Gone"));
                }
            }
            // The held count is re-read from the service after any dialog result, so the count
            // matches storage even when nothing was restored.
            _vm.HeldCount = AppHost.Services.HeldOrders.Count();
            FocusSearch();
        }

        private void OnManualItem(object sender, RoutedEventArgs e)
        {
            var dlg = new ManualItemDialog();
            if (dlg.ShowModal())
            {
                _vm.AddManual(dlg.ItemName, dlg.Price, dlg.Note, dlg.Category, dlg.TaxExempt);
            }
            FocusSearch();
        }

        private void OnClearCart(object sender, RoutedEventArgs e)
        {
            if (_vm.IsCartEmpty)
            {
                return;
            }
            // Clearing needs a destructive-style confirmation before the cart is voided.
            if (!Prompt.Confirm(Loc.T("Pos.ClearCartConfirm"), Loc.T("Pos.ClearCart"), destructive: true))
            {
                return;
            }
            _vm.VoidCart();
            UpdateMemberText();
            FocusSearch();
        }

        private void OnReprintLast(object sender, RoutedEventArgs e)
        {
            // The last sale kept in memory is preferred; otherwise the last stored sale for this
            // terminal is fetched.
            var sale = _vm.LastSale
                ?? AppHost.Services.Sales.GetLast(Register.TerminalId);
            if (sale == null)
            {
                Toast.Warning(Loc.T("Pos.NoLastSale"));
                return;
            }
            // Printed silently as a reprint, without opening the drawer.
            ReceiptService.PrintSale(sale, silent: true, openDrawer: false, reprint: true);
            FocusSearch();
        }

        private void OnDepositReturn(object sender, RoutedEventArgs e)
        {
            var dlg = new DepositReturnDialog();
            if (dlg.ShowModal())
            {
                _vm.AddDepositReturn(dlg.DepositPerUnit, dlg.Count);
            }
            FocusSearch();
        }

        private void OnCashDrawer(object sender, RoutedEventArgs e)
        {
            // Opens whatever the visibility rules set for DrawerButton, since F9 calls this
            // handler directly.
            new CashDrawerDialog().ShowModal();
            FocusSearch();
        }

        private void OnMember(object sender, RoutedEventArgs e)
        {
            // The dialog gets the current member; on confirm, the Member setter's notification
            // updates the label.
            var dlg = new MemberPickerDialog(_vm.Member);
            if (dlg.ShowModal())
            {
                _vm.Member = dlg.Selected;
            }
            FocusSearch();
        }

        private void OnDiscount(object sender, RoutedEventArgs e)
        {
            // The dialog opens with the cart's current discount type and value plus the current
            // subtotal.
            var dlg = new DiscountDialog(_vm.Cart.DiscountType, _vm.Cart.DiscountValue, _vm.Totals.Subtotal);
            if (dlg.ShowModal())
            {
                _vm.SetDiscount(dlg.Type, dlg.Value);
            }
            FocusSearch();
        }

        private void OnCharge(object sender, RoutedEventArgs e)
        {
            if (_vm.IsCartEmpty)
            {
                return;
            }
            // Charging stops if no shift can be ensured.
            if (!Register.EnsureShift())
            {
                return;
            }
            // Declared first so the callback can read payment.CompletedSale; the callback runs
            // only after the view is shown.
            PaymentView payment = null;
            payment = new PaymentView(_vm.Cart, Register.CurrentShiftId, done =>
            {
                MainWindow.Current.CloseFullScreen();
                // On success the completed sale is kept for reprint and a new sale begins;
                // otherwise the cart stays as it was and is sent to the customer display again.
                if (done)
                {
                    _vm.LastSale = payment.CompletedSale;
                    _vm.StartNewSale();
                }
                else
                {
                    _vm.PublishToCustomerDisplay();
                }
                UpdateMemberText();
                FocusSearch();
            });
            MainWindow.Current.ShowFullScreen(payment);
        }
    }
}
