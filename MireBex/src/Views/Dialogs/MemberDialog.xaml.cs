/*
 * Adds or edits a member by working on a clone, so the caller's object stays unchanged unless the
 * save succeeds. The title says add or edit depending on whether the store already has the
 * member's Id. Points are shown and saved as whole numbers. On save, the clone and the floored
 * balance as loaded are passed together to Members.Save, and Accept runs only if Prompt.Try
 * reports success.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MireBex.Core.Models;
using MireBex.Infrastructure;
using MireBex.CustomControl;

namespace MireBex.Views.Dialogs
{
    public partial class MemberDialog
    {
        /// <summary>
        /// The empty first entry means no level. It is shown as "-" and saved as null.
        /// </summary>
        public static readonly string[] Levels = { "", "Bronze", "Silver", "Gold" };

        private readonly Member _edit;
        // The points balance as loaded, passed to Save alongside the edited one.
        private readonly decimal _pointsWhenLoaded;

        public MemberDialog(Member member)
        {
            InitializeComponent();
            _edit = member.Clone();
            // Floored like the value shown in PointsBox, so an untouched balance of 12.7 is shown
            // as 12 and passed as 12.
            _pointsWhenLoaded = Math.Floor(member.Points);
            DataContext = _edit;
            Title = AppHost.Services.Members.Get(member.Id) == null
                ? Loc.T("Members.Add") : Loc.T("Members.Edit");

            foreach (var l in Levels)
                LevelBox.Items.Add(new ComboBoxItem
                {
                    Content = l.Length == 0 ? "-" : Loc.T("Members.Level." + l),
                    Tag = l,
                });
            // A missing or unknown level gives IndexOf -1, which Math.Max turns into 0 (no level).
            LevelBox.SelectedIndex = Math.Max(0, Array.IndexOf(Levels, _edit.Level ?? ""));
            PointsBox.Value = Math.Floor(_edit.Points);
            BirthdayBox.MaxDate = DateTime.Today;       // no future birthdays
        }

        public Member Member => _edit;

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Tag holds the raw level string. With no selection the null-conditional gives null.
            _edit.Level = (string)((ComboBoxItem)LevelBox.SelectedItem)?.Tag;
            if (_edit.Level == "") _edit.Level = null;
            // Fractions are dropped (12.7 becomes 12), and an empty box saves 0.
            _edit.Points = Math.Floor(PointsBox.Value ?? 0);

            if (Prompt.Try(() => AppHost.Services.Members.Save(_edit, _pointsWhenLoaded)))
                Accept();
        }
    }
}
