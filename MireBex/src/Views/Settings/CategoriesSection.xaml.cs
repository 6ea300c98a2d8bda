/*
 * Lists the product categories and lets the user add, edit, activate, reorder and delete them.
 * Every row button finds its category through Of, calls the category service and then calls Load,
 * so the list is always re-read from the service rather than patched in place. Load also shows the
 * Empty element when the service returns no categories.
 */
namespace MireBex.Views.Settings
{
    using System.Collections.Generic;
    using System.Windows;
    using MireBex.Core.Models;
    using MireBex.Infrastructure;
    using MireBex.Views.Dialogs;

    /// <summary>
    /// Settings page for managing product categories and the order they appear in.
    /// </summary>
    public partial class CategoriesSection
    {
        public CategoriesSection()
        {
            InitializeComponent();
            Load();
        }

        private void Load()
        {
            var categories = AppHost.Services.Categories.GetAll();
            List.ItemsSource = categories;
            Empty.Visibility = categories.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Each row's buttons and checkbox carry their category as DataContext, so this cast picks
        /// the row that was clicked; it throws if the sender is not a FrameworkElement bound to a
        /// Category.
        /// </summary>
        private static Category Of(object sender)
        {
            return (Category)((FrameworkElement)sender).DataContext;
        }

        private void OnAdd(object sender, RoutedEventArgs e)
        {
            // A new blank Category goes to the dialog, and the list reloads only when the dialog
            // reports success.
            if (new CategoryDialog(new Category()).ShowModal())
            {
                Load();
            }
        }

        private void OnEdit(object sender, RoutedEventArgs e)
        {
            if (new CategoryDialog(Of(sender)).ShowModal())
            {
                Load();
            }
        }

        private void OnToggle(object sender, RoutedEventArgs e)
        {
            var category = Of(sender);
            category.Active = ((System.Windows.Controls.CheckBox)sender).IsChecked.GetValueOrDefault();
            // The save runs inside Prompt.Try, and the reload after it runs whether the save
            // succeeded or not, so the rows show what GetAll returns.
            Prompt.Try(() => AppHost.Services.Categories.Save(category));
            Load();
        }

        private void OnUp(object sender, RoutedEventArgs e)
        {
            // The step is -1 to move up one place and 1 to move down; the category is passed by
            // Id.
            AppHost.Services.Categories.Move(Of(sender).Id, -1);
            Load();
        }

        private void OnDown(object sender, RoutedEventArgs e)
        {
            AppHost.Services.Categories.Move(Of(sender).Id, 1);
            Load();
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            var category = Of(sender);
            // The user must confirm a destructive prompt first, and the list reloads only if
            // Delete succeeds inside Prompt.Try.
            if (!Prompt.Confirm(Loc.F("Categories.DeleteConfirm", category.Name), Loc.T("Common.Delete"), destructive: true))
            {
                return;
            }

            if (Prompt.Try(() => AppHost.Services.Categories.Delete(category.Id)))
            {
                Load();
            }
        }
    }
}
