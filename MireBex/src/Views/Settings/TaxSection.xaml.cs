/*
 * Edits the tax rates and the prices-include-tax flag on a copy of the store settings, taken after
 * a reload. Rates are shown as editable RateRow items, and each add or remove reassigns badge
 * codes by position. Save keeps only rows that have a name or a rate and rejects a row that has a
 * name but no rate. It fills in blank names, asks for confirmation when prices include tax and
 * more than one positive default rate is set, then writes the copy through the settings service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MireBex.Core.Common;
using MireBex.Core.Models;
using MireBex.Infrastructure;

namespace MireBex.Views.Settings
{
    /// <summary>
    /// Tax rate settings.
    /// </summary>
    public partial class TaxSection : UserControl
    {
        private readonly StoreSettings _edit;
        private readonly ObservableCollection<RateRow> _rows = new ObservableCollection<RateRow>();

        public TaxSection()
        {
            InitializeComponent();

            AppHost.Services.Settings.Reload();
            // Edits are made on _edit, which is taken from AppHost.Store right after the reload.
            _edit = SettingsCopy.Of(AppHost.Store);

            IncludedBox.IsChecked = _edit.PricesIncludeTax;
            foreach (var r in _edit.TaxRates)
            {
                _rows.Add(new RateRow { Id = r.Id, Name = r.Name, Rate = r.Rate, IsDefault = r.IsDefault });
            }

            RatesList.ItemsSource = _rows;
            // The handler is subscribed after the initial rows are added, so UpdateEmpty is called
            // once by hand to cover them.
            _rows.CollectionChanged += (s, e) => UpdateEmpty();
            UpdateEmpty();
        }

        private void UpdateEmpty()
        {
            NoRates.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Keep badge codes compact after rows are added or removed.
            for (var i = 0; i < _rows.Count; i++)
            {
                // Codes follow list position; for example, removing the second of three rows gives
                // the former third row the code CodeAt(1).
                _rows[i].Code = StoreSettings.CodeAt(i);
            }
        }

        private void OnAdd(object sender, RoutedEventArgs e)
        {
            // First row is default by design.
            _rows.Add(new RateRow { Name = "", Rate = null, IsDefault = _rows.Count == 0 });
        }

        private void OnRemove(object sender, RoutedEventArgs e)
            => _rows.Remove((RateRow)((FrameworkElement)sender).DataContext);

        private void OnSave(object sender, RoutedEventArgs e)
        {
            var list = new List<TaxRate>();
            // Rows with a blank name and no rate are dropped silently; a row with a name but no
            // rate stops the whole save with an error before anything is written.
            foreach (var r in _rows.Where(r => !string.IsNullOrWhiteSpace(r.Name) || r.Rate.HasValue))
            {
                if (!r.Rate.HasValue)
                {
                    Prompt.Error(Loc.T("Error.InvalidTaxRate"));
                    return;
                }
                list.Add(new TaxRate
                {
                    Id = r.Id,
                    Name = string.IsNullOrWhiteSpace(r.Name) ? Loc.T("Pos.Tax") : r.Name.Trim(),
                    Rate = r.Rate.Value,
                    IsDefault = r.IsDefault,
                });
            }

            var included = IncludedBox.IsChecked == true;
            if (included
                && list.Count(r => r.IsDefault && r.Rate > 0) > 1
                && !Prompt.Confirm(Loc.T("Tax.StackedDefaults"), Loc.T("Settings.Nav.Tax")))
            {
                return;
            }

            _edit.TaxRates = list;
            _edit.PricesIncludeTax = included;

            // Prompt.Try wraps the save, and the success toast shows only when it returns true.
            if (Prompt.Try(() => AppHost.Services.Settings.SaveStore(_edit)))
            {
                Toast.Success(Loc.T("Common.SavedOk"));
            }
        }

        /// <summary>
        /// One row in the rate list.
        /// </summary>
        public class RateRow : BindableBase
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public decimal? Rate { get; set; }
            /// <summary>
            /// Defaults to true, so a row built without setting IsDefault counts as default; the
            /// constructor and OnAdd both set it explicitly.
            /// </summary>
            public bool IsDefault { get; set; } = true;

            /// <summary>
            /// Compact badge code; not persisted.
            /// </summary>
            private string _code;
            /// <summary>
            /// Only Code raises change notification through SetProperty, so only badge updates
            /// reach the UI after binding; the other properties are plain auto-properties.
            /// </summary>
            public string Code { get => _code; set => SetProperty(ref _code, value); }
        }
    }
}
