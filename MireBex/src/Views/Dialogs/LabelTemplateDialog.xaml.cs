/*
 * Lets the user pick a label template from the device catalog, edit it as JSON, and see it
 * rendered live against a sample product before saving. Each text change restarts a 300 ms timer.
 * When the timer fires, the text is parsed and validated, and only a template that passes becomes
 * _parsed and is previewed; failures are shown instead and disable Save. LoadList rebuilds the
 * picker with _loading set, so the selection change it causes is ignored, and then calls
 * ShowTemplate itself. Save, New and Restore each change the catalog and then reload the list, so
 * the screen shows what is stored.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MireBex.Core;
using MireBex.Core.Devices;
using MireBex.Core.Printing;
using MireBex.Infrastructure;
using Prod = MireBex.Core.Models.Product;

namespace MireBex.Views.Dialogs
{
    public partial class LabelTemplateDialog
    {
        private readonly Prod _sample;
        /// <summary>
        /// The Tick handler stops the timer, so it fires once per pause rather than every 300 ms.
        /// </summary>
        private readonly DispatcherTimer _debounce =
            new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        /// <summary>
        /// Holds the last template that parsed and validated. It is left unchanged when later text
        /// fails, so the preview keeps showing the last good version.
        /// </summary>
        private LabelTemplate _parsed;
        /// <summary>
        /// True while LoadList replaces the picker's items and selection, so OnTemplateSelected
        /// ignores the changes that causes.
        /// </summary>
        private bool _loading;

        public LabelTemplateDialog(string templateId, LabelLayout layout, Prod sample)
        {
            InitializeComponent();
            // With no product supplied, previews use this fixed sample.
            _sample = sample ?? new Prod { Name = "Bottled Water 500ml", Price = 1.49m,
                                           Barcode = "012345678905" };
            _debounce.Tick += (s, e) => { _debounce.Stop(); ParseAndPreview(); };

            FieldsText.Text = string.Join("  ", LabelFields.All.Select(f => "{" + f + "}"));
            LayoutBox.ItemsSource = LabelLayout.All;
            // Without a layout from the caller, the second entry of LabelLayout.All is used.
            LayoutBox.SelectedItem = layout ?? LabelLayout.All[1];
            LoadList(templateId);
        }

        /// <summary>The id of the template on screen.</summary>
        public string SelectedId { get; private set; }

        private static LabelTemplateCatalog Catalog => Devices.DeviceManager.LabelTemplates;

        private void LoadList(string selectId)
        {
            var current = Catalog.Get(selectId);
            _loading = true;
            TemplateBox.ItemsSource = Catalog.All.Select(t => new LabelPrintDialog.TemplateItem
            {
                Id = t.Id,
                Name = LabelPrintDialog.DisplayName(t),
            }).ToList();
            TemplateBox.SelectedValue = current.Id;
            _loading = false;
            // Called directly because the selection change above was suppressed by _loading.
            ShowTemplate(current);
        }

        private void OnTemplateSelected(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            var id = TemplateBox.SelectedValue as string;
            // Re-selecting the template already on screen would reset JsonBox.Text and discard
            // unsaved edits, so it is skipped.
            if (id == null || id == SelectedId) return;
            ShowTemplate(Catalog.Get(id));
        }

        private void ShowTemplate(LabelTemplate t)
        {
            SelectedId = t.Id;
            JsonBox.Text = ProfileCatalog.Indent(Json.Serialize(t));
            SourceText.Text = t.IsBuiltIn ? Loc.T("Label.TemplateBuiltIn")
                                          : Loc.F("Label.TemplateFile", t.Source);
            RestoreButton.IsEnabled = !t.IsBuiltIn;
            // A file template whose Id matches a built-in is an override, so removing it brings
            // back the default; any other file template is custom and is deleted. For built-ins
            // the button is disabled.
            RestoreButton.Content = Loc.T(!t.IsBuiltIn &&
                !LabelTemplateCatalog.BuiltIn.All.Any(b => b.Id == t.Id)
                    ? "Label.DeleteTemplate" : "Label.RestoreDefault");
            ParseAndPreview();
        }

        private void OnJsonChanged(object sender, TextChangedEventArgs e)
        {
            // Stopping before starting restarts the interval, so parsing runs 300 ms after the
            // last change.
            _debounce.Stop();
            _debounce.Start();
        }

        private void OnPreviewOptionChanged(object sender, RoutedEventArgs e)
        {
            // Ignores option changes raised before the window has loaded.
            if (IsLoaded) Preview();
        }

        /// <summary>
        /// Parse the editor text and, when it is a valid template,
        /// render it.
        /// </summary>
        private void ParseAndPreview()
        {
            LabelTemplate parsed = null;
            string error;
            try
            {
                parsed = Json.Deserialize<LabelTemplate>(JsonBox.Text);
                error = LabelFields.Validate(parsed);
            }
            catch (Exception x)
            {
                // Shows the inner exception's message when there is one, otherwise the exception's
                // own.
                error = Loc.F("Label.TemplateJsonError", (x.InnerException ?? x).Message);
            }

            ErrorText.Text = error ?? "";
            ErrorText.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
            SaveButton.IsEnabled = error == null;
            // On error, _parsed and the preview keep the previous good template, and Save stays
            // disabled.
            if (error != null) return;
            _parsed = parsed;
            Preview();
        }

        private void Preview()
        {
            if (_parsed == null || !(LayoutBox.SelectedItem is LabelLayout layout)) return;
            // Weighed samples carry a unit.
            var sample = _sample.Clone();
            if (WeighedBox.IsChecked == true)
            {
                sample.SoldByWeight = true;
                if (string.IsNullOrWhiteSpace(sample.Unit)) sample.Unit = "kg";
            }
            var promo = PromoBox.IsChecked == true ? Loc.T("Label.SamplePromotion") : null;
            try
            {
                // A rendering failure is shown but leaves Save enabled, since the template itself
                // passed validation.
                PreviewHost.Child = LabelPrinting.BuildLabel(sample, layout, _parsed, promo);
            }
            catch (Exception x)
            {
                ErrorText.Text = x.Message;
                ErrorText.Visibility = Visibility.Visible;
            }
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // An edit still inside the debounce pause is parsed first; text that does not parse
            // is not saved.
            _debounce.Stop();
            ParseAndPreview();
            // A failed parse leaves an older _parsed in place; the disabled Save button is what
            // stops that stale template from being saved.
            if (_parsed == null || !SaveButton.IsEnabled) return;
            // Asks for confirmation only when the Id belongs to a built-in and the catalog still
            // holds the built-in, meaning this save would create a new override. Saving over an
            // existing override does not ask.
            if (LabelTemplateCatalog.BuiltIn.All.Any(b => b.Id == _parsed.Id) &&
                Catalog.Get(_parsed.Id).IsBuiltIn &&
                !Prompt.Confirm(Loc.F("Label.ConfirmOverride",
                        LabelPrintDialog.DisplayName(LabelTemplateCatalog.BuiltIn.Get(_parsed.Id)))))
                return;
            try
            {
                var path = Catalog.Save(_parsed);
                Log.Info("Label template saved: " + path);
                Toast.Success(Loc.T("Label.TemplateSaved"));
                // Reselects by the saved Id, which follows any Id change made in the JSON.
                LoadList(_parsed.Id);
            }
            catch (Exception x) { Prompt.Error(Loc.Error(x)); }
        }

        private void OnNew(object sender, RoutedEventArgs e)
        {
            // Copy the one on screen so edits carry forward.
            var copy = Json.Deserialize<LabelTemplate>(Json.Serialize(_parsed ?? Catalog.Get(SelectedId)));
            // Picks the first free number: if custom-1 and custom-2 exist, n ends at 3. The source
            // is the last valid edit, falling back to the stored template if there is none.
            var n = 1;
            while (Catalog.All.Any(t => t.Id == "custom-" + n)) n++;
            copy.Id = "custom-" + n;
            copy.Name = Loc.F("Label.NewTemplateName", n);
            try
            {
                // Saved at once so the copy appears in the rebuilt list.
                Catalog.Save(copy);
                LoadList(copy.Id);
                JsonBox.Focus();
            }
            catch (Exception x) { Prompt.Error(Loc.Error(x)); }
        }

        private void OnRestore(object sender, RoutedEventArgs e)
        {
            var t = Catalog.Get(SelectedId);
            if (t.IsBuiltIn) return;                      // already the default
            // True means the file overrides a built-in, so deleting it restores the default; false
            // means a custom template is deleted outright.
            var builtIn = LabelTemplateCatalog.BuiltIn.All.Any(b => b.Id == t.Id);
            if (!Prompt.Confirm(Loc.F(builtIn ? "Label.ConfirmRestore" : "Label.ConfirmDelete",
                                      LabelPrintDialog.DisplayName(t)), null, !builtIn))
                return;
            try
            {
                Catalog.Delete(t);
                Log.Info("Label template removed: " + t.Source);
                // After a restore, the same Id is reselected and now shows the built-in; after a
                // delete, the list falls back to "label.shelf".
                LoadList(builtIn ? t.Id : "label.shelf");
            }
            catch (Exception x) { Prompt.Error(Loc.Error(x)); }
        }
    }
}
