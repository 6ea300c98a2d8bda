/*
 * Edits the store's list of accepted foreign currencies. The settings are reloaded and copied into
 * _edit, each stored currency becomes an editable row, and the list binds to those rows. Save
 * checks every row in order and stops at the first invalid one with a message. Only when all rows
 * pass does it replace the whole currency list and save the store settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MireBex.Core.Models;
using MireBex.Infrastructure;

namespace MireBex.Views.Settings
{
    /// <summary>
    /// The foreign cash the till accepts: code, rate (store currency per one foreign unit) and
    /// whether it is accepted now. A currency turned off stays stored so its past payments can
    /// still be found.
    /// </summary>
    public partial class CurrencySection : UserControl
    {
        private readonly StoreSettings _edit;
        private readonly ObservableCollection<CurrencyRow> _rows = new ObservableCollection<CurrencyRow>();

        public CurrencySection()
        {
            InitializeComponent();

            // Reload runs before the copy so the form starts from the settings as the service now
            // reads them.
            AppHost.Services.Settings.Reload();
            _edit = SettingsCopy.Of(AppHost.Store);

            foreach (var c in _edit.ForeignCurrencies)
            {
                // Rates are shown as text with six decimals, the precision they are saved with.
                _rows.Add(new CurrencyRow { Code = c.Code, Rate = Parse.Format(c.Rate, 6), Enabled = c.Enabled });
            }
            CurrencyList.ItemsSource = _rows;
            // Adding or removing a row changes the count, so the empty notice follows every
            // change; the direct call sets it for the starting rows.
            _rows.CollectionChanged += (s, e) => UpdateEmpty();
            UpdateEmpty();
            BaseText.Text = Loc.F("Currency.Base", _edit.CurrencyCode);
        }

        private void UpdateEmpty()
        {
            NoCurrencies.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnAdd(object sender, RoutedEventArgs e) => _rows.Add(new CurrencyRow { Enabled = true });

        /// <summary>
        /// The clicked button's DataContext is the row it sits in.
        /// </summary>
        private void OnRemove(object sender, RoutedEventArgs e)
            => _rows.Remove((CurrencyRow)((FrameworkElement)sender).DataContext);

        private void OnSave(object sender, RoutedEventArgs e)
        {
            var list = new List<ForeignCurrency>();
            foreach (var row in _rows)
            {
                // Codes are checked and stored trimmed and upper-case: " usd " becomes "USD".
                var code = (row.Code ?? "").Trim().ToUpperInvariant();
                if (code.Length == 0)
                {
                    Prompt.Error(Loc.T("Currency.CodeRequired"));
                    return;
                }
                // Because of that normalising, "usd" and "USD " count as the same code.
                if (list.Any(c => c.Code == code))
                {
                    Prompt.Error(Loc.F("Currency.Duplicate", code));
                    return;
                }
                if (string.Equals(code, _edit.CurrencyCode?.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    Prompt.Error(Loc.F("Currency.IsStoreCurrency", code));
                    return;
                }
                // Zero, negative or unreadable rates stop the save.
                if (!Parse.TryDecimal(row.Rate, out var rate) || rate <= 0)
                {
                    Prompt.Error(Loc.F("Currency.InvalidRate", code));
                    return;
                }
                // The rate is rounded to six places: 1.23456789 is stored as 1.234568.
                list.Add(new ForeignCurrency { Code = code, Rate = Math.Round(rate, 6), Enabled = row.Enabled });
            }

            // Reached only when every row passed; a removed row simply drops out of the new list.
            _edit.ForeignCurrencies = list;
            if (Prompt.Try(() => AppHost.Services.Settings.SaveStore(_edit)))
            {
                Toast.Success(Loc.T("Common.SavedOk"));
            }
        }

        /// <summary>One currency as edited; the rate is kept as typed until saved.</summary>
        public class CurrencyRow
        {
            public string Code { get; set; }
            public string Rate { get; set; }
            public bool Enabled { get; set; }
        }
    }
}
