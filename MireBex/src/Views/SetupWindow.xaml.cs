/*
 * Runs a four-step first-run wizard that gathers language, country defaults, store details and an
 * administrator account, then sends them to the setup service in one request. The constructor
 * fills the language and country lists, and their selection handlers run at once, so the country's
 * currency and tax defaults are in the fields before the first step appears. Show swaps the
 * visible step panel and rebuilds the step list. Next validates only the current step before
 * moving on, and on the last step it calls Finish, which closes the window only when the
 * initialization call reports success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MireBex.CustomControl;
using MireBex.Core.Models;
using MireBex.Core.Services;
using MireBex.Devices;
using MireBex.Infrastructure;

namespace MireBex.Views
{
    /// <summary>First-run wizard: language and country → store → administrator → store type.</summary>
    public partial class SetupWindow : AppWindow
    {
        /// <summary>
        /// The step panels in wizard order; an index into this array is the step number used
        /// everywhere else.
        /// </summary>
        private readonly StackPanel[] _steps;
        /// <summary>
        /// Zero-based index of the visible step, set only by Show.
        /// </summary>
        private int _step;

        public SetupWindow()
        {
            InitializeComponent();

            _steps = new[] { Step1, Step2, Step3, Step4 };

            LanguageBox.ItemsSource = Loc.Languages;
            LanguageBox.SelectedValue = Loc.CurrentCode;     // fires OnLanguageChanged

            CountryBox.ItemsSource = CountryPreset.All;
            // When the region is unknown or no preset has its code, FindIndex gives -1 and the
            // first preset is chosen instead.
            var region = SystemRegion();
            var preset = CountryPreset.All.FindIndex(c => c.Code == region);
            CountryBox.SelectedIndex = preset >= 0 ? preset : 0;  // fires OnCountryChanged

            Show(0);
        }

        private static string SystemRegion()
        {
            try
            {
                // A null result from the catch below simply matches no preset in the constructor.
                return RegionInfo.CurrentRegion.TwoLetterISORegionName;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        private void Show(int step)
        {
            _step = step;
            for (int i = 0; i < _steps.Length; i++)
            {
                _steps[i].Visibility = i == step ? Visibility.Visible : Visibility.Collapsed;
            }
            // Hidden, unlike Collapsed, keeps the button's layout space on the first step.
            BackButton.Visibility = step == 0 ? Visibility.Hidden : Visibility.Visible;
            NextButton.Content = Loc.T(step == _steps.Length - 1 ? "Setup.Finish" : "Common.Next");

            // Rebuilt on every call so the titles follow the current language and IsCurrent moves
            // with the step.
            StepList.ItemsSource = System.Linq.Enumerable.Range(0, _steps.Length).Select(i => new StepItem
            {
                Number = i + 1,
                Title = Loc.T("Setup.Step" + (i + 1)),
                IsCurrent = i == step
            }).ToList();
        }

        private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
        {
            var code = LanguageBox.SelectedValue as string;
            // Returning when the code is unchanged stops the constructor's initial selection from
            // saving the device setting again.
            if (code == null || code == Loc.CurrentCode) return;
            Loc.SetLanguage(code);
            AppHost.Device.Current.Language = code;
            AppHost.Device.Save();
            // The guard covers a change raised before _steps is filled; after that the current
            // step is redrawn in the new language.
            if (_steps != null) Show(_step); // rebuild texts in the new language
        }

        private void OnCountryChanged(object sender, SelectionChangedEventArgs e)
        {
            // Picking a country overwrites any currency and tax values already edited in these
            // fields.
            if (CountryBox.SelectedItem is not CountryPreset country) return;
            CurrencyCodeBox.Text = country.Currency;
            CurrencySymbolBox.Text = country.Symbol;
            TaxNameBox.Text = country.TaxName;
            TaxRateBox.Value = country.TaxRate;
            TaxIncludedBox.IsChecked = country.PricesIncludeTax;
        }

        private void OnBack(object sender, RoutedEventArgs e)
        {
            if (_step > 0) Show(_step - 1);
        }

        private void OnNext(object sender, RoutedEventArgs e)
        {
            // Only the visible step is checked, so a step fixed after going Back is checked again
            // on the next Next.
            if (!Validate()) return;
            if (_step < _steps.Length - 1)
            {
                Show(_step + 1);
                return;
            }
            Finish();
        }

        private bool Validate()
        {
            switch (_step)
            {
                case 0:
                    if (!TaxRateBox.Value.HasValue) return Fail("Error.InvalidTaxRate", TaxRateBox);
                    if (string.IsNullOrWhiteSpace(CurrencySymbolBox.Text)) return Fail("Error.Required", CurrencySymbolBox);
                    break;
                case 1:
                    if (string.IsNullOrWhiteSpace(StoreNameBox.Text)) return Fail("Error.NameRequired", StoreNameBox);
                    break;
                case 2:
                    // The username is trimmed before its length check; the password is not, and
                    // must be at least four characters.
                    if (AdminUserBox.Text.Trim().Length < 2) return Fail("Error.UsernameTooShort", AdminUserBox);
                    if (AdminPasswordBox.Password.Length < 4) return Fail("Error.PasswordTooShort", AdminPasswordBox);
                    if (AdminPasswordBox.Password != AdminPassword2Box.Password) return Fail("Error.PasswordMismatch", AdminPassword2Box);
                    break;
            }
            return true;
        }

        /// <summary>
        /// Always returns false so a check can return its result directly.
        /// </summary>
        private static bool Fail(string key, Control focus)
        {
            Prompt.Error(Loc.T(key));
            focus.Focus();
            return false;
        }

        private void Finish()
        {
            var country = (CountryPreset)CountryBox.SelectedItem;
            var store = new StoreSettings
            {
                StoreName = StoreNameBox.Text.Trim(),
                Street = StreetBox.Text.Trim(),
                City = CityBox.Text.Trim(),
                State = StateBox.Text.Trim(),
                PostalCode = PostalBox.Text.Trim(),
                Phone = PhoneBox.Text.Trim(),
                Country = country.Code,
                CurrencyCode = CurrencyCodeBox.Text.Trim(),
                CurrencySymbol = CurrencySymbolBox.Text,
                PricesIncludeTax = TaxIncludedBox.IsChecked == true,
                TaxRates = new List<TaxRate>(),
                CashRounding = country.CashRounding
            };
            // A rate of 0 adds no tax rates at all, not even the reduced ones. With a rate of 20
            // and reduced rates 5 and 10, the store gets three rates sharing one name, the two
            // reduced ones marked not default.
            var rate = TaxRateBox.Value ?? 0;
            var taxName = string.IsNullOrWhiteSpace(TaxNameBox.Text) ? Loc.T("Pos.Tax") : TaxNameBox.Text.Trim();
            if (rate > 0)
            {
                store.TaxRates.Add(new TaxRate { Name = taxName, Rate = rate });
                foreach (var reduced in country.ReducedRates)
                {
                    store.TaxRates.Add(new TaxRate { Name = taxName, Rate = reduced, IsDefault = false });
                }
            }
            // Type_none sits outside the panel, so it is appended. It starts checked and shares
            // the group, so First finds a button. Its Tag "none" makes setup seed no samples.
            var storeType = StoreTypePanel.Children.OfType<RadioButton>().Concat(new[] { Type_none })
                .First(r => r.IsChecked == true).Tag as string;

            // When initialization fails the wizard stays open on the last step, so Finish can be
            // tried again.
            if (!Prompt.Try(() => AppHost.Services.Setup.Initialize(new SetupRequest
            {
                Store = store,
                AdminUsername = AdminUserBox.Text.Trim(),
                AdminPassword = AdminPasswordBox.Password,
                AdminDisplayName = AdminNameBox.Text,
                StoreType = storeType,
                AlcoholAge = country.AlcoholAge,
                SampleLanguage = Loc.CurrentCode
            })))
            {
                return;
            }

            // Pre-fill the device code page from the chosen country.
            Prompt.Try(() => DeviceManager.PresetValue("codePage",
                country.CodePage.ToString(CultureInfo.InvariantCulture)));

            // Reached even when the code-page preset above fails, since that result is not
            // checked.
            Log.Info("Setup completed");
            Close();
        }

        /// <summary>
        /// One row of the step list; IsCurrent marks the visible step.
        /// </summary>
        public class StepItem
        {
            public int Number { get; set; }
            public string Title { get; set; }
            public bool IsCurrent { get; set; }
        }
    }
}
