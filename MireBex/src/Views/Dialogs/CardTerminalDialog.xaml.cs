using System;
using System.Threading;
using System.Windows;
using MireBex.Core.Payments;
using MireBex.CustomControl;
using MireBex.Infrastructure;

namespace MireBex.Views.Dialogs
{
    /// <summary>
    /// Waiting state while the processor terminal holds the customer's card. The
    /// register does not compute anything; it shows the state the protocol reports and
    /// hands the approval's identifier to the sale that called it.
    /// </summary>
    public partial class CardTerminalDialog : DialogWindow
    {
        private readonly decimal _amount;
        /// <summary>
        /// Passed as the terminal's idempotency key. It is kept across a retry after an Unknown
        /// outcome, so the terminal can treat the retry as the same charge. It is renewed only
        /// after Cancelled or Failed.
        /// </summary>
        private string _idempotencyKey = Guid.NewGuid().ToString();
        private CancellationTokenSource _cancel;
        private bool _running;

        private CardTerminalDialog(decimal amount)
        {
            InitializeComponent();
            _amount = amount;
            AmountText.Text = Loc.Money(amount);
            Loaded += (s, e) => Start();
        }

        /// <summary>
        /// Reference for the card payment line. Present only when the processor produced
        /// one.
        /// </summary>
        public string Reference { get; private set; }

        /// <summary>
        /// Asks the on-register terminal for the amount and waits. Returns true when the
        /// customer is charged.
        /// </summary>
        public static bool Charge(decimal amount, out string reference)
        {
            // ShowModal blocks until Accept or DialogResult closes the window. Reference is read
            // after that.
            var dialog = new CardTerminalDialog(amount);
            bool approved = dialog.ShowModal();
            reference = dialog.Reference;
            return approved;
        }

        private async void Start()
        {
            _running = true;
            // A new token source for each attempt, because a source that was cancelled earlier
            // cannot be reused.
            _cancel = new CancellationTokenSource();
            SetState(Loc.T("CardTerminal.Sending"), null, true);

            CardChargeResult result;
            try
            {
                var terminal = CardTerminals.Current;
                if (terminal == null)
                {
                    result = new CardChargeResult { Status = CardTerminalStatus.Failed, Message = Loc.T("CardTerminal.NotConfigured") };
                }
                else
                {
                    // Progress marshals callbacks to the UI thread that created it, so SetState
                    // can touch controls.
                    var progress = new Progress<CardTerminalProgress>(p =>
                        SetState(Loc.T("CardTerminal." + p.Status), null, true));
                    result = await terminal.ChargeAsync(new CardChargeRequest
                    {
                        Amount = _amount,
                        Currency = AppHost.Store.CurrencyCode,
                        IdempotencyKey = _idempotencyKey,
                        Note = "ELLETOR " + Register.TerminalName
                    }, progress, _cancel.Token);

                    // Reference is set only on approval. It may be left over from an earlier
                    // attempt only if that attempt was approved, and approval closes the dialog.
                    if (result.IsApproved)
                        Reference = CardTerminalReference.Format(terminal.Setup.Profile.Driver, result);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Card terminal charge", ex);
                // An exception from the terminal call does not prove that nothing was charged, so
                // it maps to Unknown. Unknown keeps the idempotency key and offers the manual
                // path.
                result = new CardChargeResult { Status = CardTerminalStatus.Unknown, Message = ex.Message };
            }

            // Cleared before the outcome is shown, so Cancel and close from here on dismiss the
            // dialog instead of cancelling the token.
            _running = false;
            Log.Info("Card terminal " + result.Status + " " + _amount + " " + result.PaymentId + " " + result.Message);

            switch (result.Status)
            {
                case CardTerminalStatus.Approved:
                    Accept();
                    return;

                case CardTerminalStatus.Cancelled:
                    // Nothing was charged; an attempt can be made again with a fresh key.
                    _idempotencyKey = Guid.NewGuid().ToString();
                    SetState(Loc.T("CardTerminal.Canceled"), result.Message, false);
                    break;

                case CardTerminalStatus.Unknown:
                    // The register never guesses a result. The decision goes to the
                    // cashier: retry on the terminal or record a manual reference.
                    SetState(Loc.T("CardTerminal.UnknownTitle"), Loc.F("CardTerminal.Unknown", result.Message), false);
                    ManualButton.Visibility = Visibility.Visible;
                    break;

                // Failed, including "not configured", and any status not listed above. The charge
                // is treated as not taken, so the key is renewed before a retry.
                default:
                    _idempotencyKey = Guid.NewGuid().ToString();
                    SetState(Loc.T("CardTerminal.FailedTitle"), result.Message, false);
                    ManualButton.Visibility = Visibility.Visible;
                    break;
            }

            RetryButton.Visibility = Visibility.Visible;
            CancelButton.Content = Loc.T("Common.Close");
            CancelButton.IsEnabled = true;
        }

        private void SetState(string status, string detail, bool waiting)
        {
            StatusText.Text = status;
            DetailText.Text = detail ?? "";
            DetailText.Visibility = string.IsNullOrEmpty(detail) ? Visibility.Collapsed : Visibility.Visible;
            // The waiting state shows the card icon and hides Retry and Manual. Other states show
            // the alert icon and leave the buttons to the caller.
            StateIcon.Data = (System.Windows.Media.Geometry)FindResource(waiting ? "Icon.CreditCard" : "Icon.CircleAlert");
            if (waiting)
            {
                RetryButton.Visibility = ManualButton.Visibility = Visibility.Collapsed;
                CancelButton.Content = Loc.T("Common.Cancel");
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // After the charge has ended this just closes the dialog. During a charge it asks the
            // terminal to cancel and disables the button so the request is sent only once.
            if (!_running) { DialogResult = false; return; }
            CancelButton.IsEnabled = false;
            _cancel?.Cancel();
        }

        private void OnRetry(object sender, RoutedEventArgs e) => Start();

        private void OnManual(object sender, RoutedEventArgs e)
        {
            if (!Prompt.Confirm(Loc.F("CardTerminal.ManualConfirm", Loc.Money(_amount))))
                return;
            Log.Info("Card terminal manual record " + _amount + " by " + AppHost.CurrentUser?.Username);
            Reference = null;
            Accept();
        }

        /// <summary>
        /// Closing during a charge is blocked unless DialogResult is already true. Instead it
        /// triggers the same cancel as the button, once. The window stays open until Start finishes
        /// and the user closes it again.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // A charge in progress is not abandoned by closing the window out from under
            // it; the protocol's own cancel is what releases the customer's card.
            if (_running && !DialogResult.GetValueOrDefault())
            {
                e.Cancel = true;
                if (CancelButton.IsEnabled) OnCancel(this, null);
            }
            base.OnClosing(e);
        }
    }
}
