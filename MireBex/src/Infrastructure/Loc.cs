using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MireBex.Infrastructure
{
    /// <summary>Holds the active language and resolves translated text.</summary>
    public static class Loc
    {
        public class Language
        {
            public string Code { get; set; }
            public string Name { get; set; }   // as written in that language
        }

        public static readonly List<Language> Languages = new List<Language>
        {
            new Language { Code = "en-US", Name = "English" },
            new Language { Code = "fr-FR", Name = "Français" },
            new Language { Code = "es-ES", Name = "Español" },
            new Language { Code = "zh-CN", Name = "简体中文" },
            new Language { Code = "ru-RU", Name = "Русский" },
        };

        private static ResourceDictionary _current;

        /// <summary>Picks the supported language that best matches the computer's UI language -
        /// exact region first, then any language of the same family. <c>en-US</c> when the
        /// system language has no translation.</summary>
        public static string DetectSystemLanguage()
        {
            // The UI culture is tried before the installed one, so a per-user language wins over
            // the one Windows was set up with.
            foreach (var cultureInfo in new[]
            {
                System.Globalization.CultureInfo.CurrentUICulture,
                System.Globalization.CultureInfo.InstalledUICulture
            })
            {
                var match = Match(cultureInfo);
                if (match != null) return match;
            }
            return "en-US";
        }

        private static string Match(System.Globalization.CultureInfo culture)
        {
            // The invariant culture has an empty name and no real language, so it is skipped
            // rather than matched.
            if (culture == null || culture.Equals(System.Globalization.CultureInfo.InvariantCulture)) return null;
            var exact = Languages.FirstOrDefault(l => string.Equals(l.Code, culture.Name,
                System.StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact.Code;
            // A family match takes the first entry in Languages with that prefix, so list order
            // decides which region wins.
            var language = culture.TwoLetterISOLanguageName;
            return Languages.FirstOrDefault(l => l.Code.StartsWith(language + "-",
                System.StringComparison.OrdinalIgnoreCase))?.Code;
        }

        /// <summary>Code of the active language, e.g. "en-US".</summary>
        public static string CurrentCode => Culture.Name;

        /// <summary>
        /// Swapping the merged dictionary retranslates DynamicResource lookups at once;
        /// StaticResource text already resolved keeps the old language.
        /// </summary>
        public static void SetLanguage(string code)
        {
            // A code for a language with no translation falls back to English.
            if (Languages.All(l => l.Code != code)) code = "en-US";

            var dict = new ResourceDictionary
            {
                Source = new Uri($"/ElmeRen;component/Lang/{code}.xaml", UriKind.Relative)
            };
            var merged = Application.Current.Resources.MergedDictionaries;
            // Only the dictionary this class added is removed, so other merged dictionaries stay,
            // and a repeated call does not stack translations.
            if (_current != null) merged.Remove(_current);
            merged.Add(dict);
            _current = dict;

            // The culture is changed only after the dictionary is in place, so a bad resource path
            // throws before any formatting state changes.
            Culture = System.Globalization.CultureInfo.GetCultureInfo(code);
            System.Threading.Thread.CurrentThread.CurrentCulture   = Culture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = Culture;
            // Threads started after this point pick up the same culture.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture   = Culture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = Culture;
            // XAML elements format bound numbers and dates with their Language property, not the
            // thread culture. That default can be set only once per process, so later switches
            // leave bindings in the first language chosen.
            FrameworkElement.LanguageProperty.OverrideMetadataSafe(
                System.Windows.Markup.XmlLanguage.GetLanguage(code));
            // A connected customer display has to be refreshed in the new language.
            if (MireBex.Devices.DeviceManager.Factory != null)
                MireBex.Devices.CustomerDisplayHub.Publish(MireBex.Devices.CustomerDisplayHub.Current);
        }

        /// <summary>Output formatting follows the language - "1 234,50" in French, "1,234.50" in English.</summary>
        public static System.Globalization.CultureInfo Culture { get; private set; } =
            System.Globalization.CultureInfo.GetCultureInfo("en-US");

        /// <summary>Looks up a translation key; returns the key itself if missing (so gaps stay visible).</summary>
        public static string T(string key) =>
            (System.Windows.Application.Current?.TryFindResource(key)) as string ?? key;

        /// <summary>Looks up a translation and fills its `{0}`, `{1}`… placeholders, in the active culture.</summary>
        public static string F(string key, params object[] args)
        {
            // A null args array is replaced by an empty one, so a resource with no placeholders
            // still formats.
            try { return string.Format(Culture, T(key), args ?? new object[0]); }
            catch (System.FormatException) { return T(key); }   // a mistyped string resource must not crash the UI
        }

        /// <summary>Translates a business-rule failure - the key travels with its arguments so the
        /// message is in the active language.</summary>
        public static string Error(Exception ex) =>
            ex is Core.Services.BusinessException b ? F(b.Message, b.Args)
                                                    : F("Error.Unexpected", ex.Message);

        /// <summary>Currency sign follows the store only; the language is the operator's.</summary>
        public static string Money(decimal value) =>
            Core.Pricing.Money.Format(value, AppHost.Services == null ? "$" : AppHost.Store.CurrencySymbol, Culture);

        /// <summary>
        /// Up to three decimals with trailing zeros dropped: 2.500 shows as "2.5" and 3 as "3".
        /// </summary>
        public static string Qty(decimal value) => value.ToString("0.###", Culture);

        /// <summary>A foreign-currency <i>amount</i>: the code and the figure with two decimals -
        /// never the base-currency sign.</summary>
        public static string ForeignMoney(string code, decimal value) => code + " " + value.ToString("N2", Culture);

        /// <summary>How a payment method reads on a receipt - translated when known, verbatim otherwise.
        /// A foreign method shows the currency too.</summary>
        public static string PaymentName(string method)
        {
            // A foreign method reads as the translated cash name plus its currency code, so each
            // currency needs no key of its own.
            if (Core.Models.PaymentMethod.IsForeign(method))
                return PaymentName("cash") + " (" + Core.Models.PaymentMethod.ForeignCode(method) + ")";
            var key = "Payment." + method;
            var text = T(key);
            // An untranslated method comes back as its raw code, not as "Payment.xxx".
            return text == key ? method : text;
        }
    }

    internal static class LanguagePropertyExtensions
    {
        /// <summary>
        /// The flag is process-wide, matching the once-per-type limit of OverrideMetadata.
        /// </summary>
        private static bool _overridden;

        /// <summary>Metadata can be overridden only once per type, so later calls are ignored.</summary>
        public static void OverrideMetadataSafe(this DependencyProperty property, System.Windows.Markup.XmlLanguage language)
        {
            if (_overridden) return;
            property.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(language));
            _overridden = true;
        }
    }
}
