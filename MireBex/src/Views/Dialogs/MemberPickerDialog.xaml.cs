/*
 * Lets the user choose a member from a search list, create one from the typed text, or choose none
 * to detach. Each choice ends in Pick, which stores the result in Selected before calling Accept.
 * The list is refreshed by Search on every keystroke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MireBex.Core.Models;
using MireBex.CustomControl;
using MireBex.Infrastructure;

namespace MireBex.Views.Dialogs
{
    public partial class MemberPickerDialog : DialogWindow
    {
        public MemberPickerDialog(Member current)
        {
            InitializeComponent();
            // Detaching only makes sense when a member is already set, so the button is hidden
            // when current is null.
            DetachButton.Visibility = current == null ? Visibility.Collapsed : Visibility.Visible;
            Search();
        }

        /// <summary>The picked member, or null if the caller asked for detaching.</summary>
        public Member Selected { get; private set; }

        private void Search()
        {
            // The search text is passed with the fixed arguments 50 and 0, and the rows are shown
            // as returned.
            var rows = AppHost.Services.Members.Search(SearchBox.Text, 50, 0);
            List.ItemsSource = rows;
            EmptyState.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnSearchChanged(object sender, TextChangedEventArgs e) => Search();

        private void OnSearchKey(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            e.Handled = true;
            // Enter picks the single match.
            var rows = List.ItemsSource as List<Member>;
            // Return is marked handled even without a unique match. The cast yields null if the
            // source is not a List<Member>, and then Enter picks nothing.
            if (rows != null && rows.Count == 1) Pick(rows[0]);
        }

        private void OnPick(object sender, RoutedEventArgs e) => Pick((Member)((FrameworkElement)sender).DataContext);

        private void Pick(Member member)
        {
            Selected = member;
            Accept();
        }

        private void OnDetach(object sender, RoutedEventArgs e) => Pick(null);

        private void OnNew(object sender, RoutedEventArgs e)
        {
            var draft = new Member();
            // If what was typed looks like a phone number, prefill the phone.
            if (!string.IsNullOrWhiteSpace(SearchBox.Text))
            {
                var t = SearchBox.Text.Trim();
                // Example: "12-34 56" contains only digits, plus, minus or spaces and becomes the
                // phone, while "Anna" becomes the first name.
                if (t.All(c => char.IsDigit(c) || c == '+' || c == '-' || c == ' ')) draft.Phone = t;
                else draft.FirstName = t;
            }
            var dialog = new MemberDialog(draft);
            // Only a confirmed new member is picked; cancelling the member dialog leaves this
            // picker open.
            if (dialog.ShowModal()) Pick(dialog.Member);
        }
    }
}
