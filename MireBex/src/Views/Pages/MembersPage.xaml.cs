/*
 * Members page that shows this month's member statistics, a paged and searchable member grid, and
 * actions to add, edit, view, delete and export members. Load refreshes the statistic cards and
 * the pager total, then calls LoadPage for the rows. Page moves reach LoadPage alone through the
 * Paging.Changed event. The search box text is read fresh by the count, the page query and the
 * export, so all three use the same filter.
 */
using System;
using System.Text;
using System.Windows;
using MireBex.Core;
using MireBex.Core.Models;
using MireBex.Core.Services;
using MireBex.Infrastructure;
using MireBex.ViewModels;
using MireBex.Views.Dialogs;

namespace MireBex.Views.Pages
{
    public partial class MembersPage : PageBase
    {
        private readonly Paging _paging = new Paging();

        public MembersPage()
        {
            InitializeComponent();
            PagerBar.DataContext = _paging;
            // Moving between pages reloads only the grid rows, without recomputing the statistics
            // or the total count.
            _paging.Changed += LoadPage;
        }

        public override void OnNavigatedTo() => Load();

        private void Load()
        {
            var svc = AppHost.Services.Members;
            // The statistics period starts on the first of the current month, so on 17 March it
            // starts on 1 March.
            var stats = svc.Stats(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));
            TotalCard.Value = stats.Total.ToString(Loc.Culture);
            NewCard.Value = stats.NewCount.ToString(Loc.Culture);
            PointsCard.Value = Math.Round(stats.AveragePoints).ToString("N0", Loc.Culture);

            // The total is recounted with the current filter before the rows load, so the pager's
            // page range matches the search.
            _paging.SetTotal(svc.Count(SearchBox.Text));
            LoadPage();
        }

        private void LoadPage()
        {
            var page = AppHost.Services.Members.Search(SearchBox.Text, _paging.PageSize, _paging.Offset);
            Grid.ItemsSource = page;
            // The empty state shows whenever the current page has no rows.
            EmptyState.Visibility = page.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Row buttons get their row's Member as DataContext; the casts throw if the sender is not
        /// a FrameworkElement holding a Member.
        /// </summary>
        private static Member MemberOf(object sender) =>
            (Member)((FrameworkElement)sender).DataContext;

        private void OnSearchKey(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Return) return;
            // Paging resets before Load, so a new search starts from the first page instead of the
            // old offset.
            _paging.Reset();
            Load();
        }

        private void OnAdd(object sender, RoutedEventArgs e)
        {
            // The page reloads only when ShowModal returns true.
            if (new MemberDialog(new Member()).ShowModal()) Load();
        }

        private void OnEdit(object sender, RoutedEventArgs e)
        {
            if (new MemberDialog(MemberOf(sender)).ShowModal()) Load();
        }

        private void OnDetail(object sender, RoutedEventArgs e) => ShowDetail(MemberOf(sender));

        private void OnRowDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (Grid.SelectedItem is Member m) ShowDetail(m);
        }

        private void ShowDetail(Member member)
        {
            new MemberDetailDialog(member.Id).ShowModal();
            // Load runs after the detail dialog closes whatever its result, so any change made
            // there is shown.
            Load();
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            var m = MemberOf(sender);
            if (!Prompt.Confirm(Loc.F("Members.DeleteConfirm", m.FullName), Loc.T("Common.Delete"),
                    destructive: true))
                return;

            // Load runs only when Prompt.Try reports success.
            if (Prompt.Try(() => AppHost.Services.Members.Delete(m.Id))) Load();
        }

        private void OnExport(object sender, RoutedEventArgs e)
        {
            var sb = new StringBuilder();
            sb.AppendLine("code,firstName,lastName,phone,email,level,points,totalSpent,joined");
            // A size of int.MaxValue with offset 0 exports every match for the current search,
            // ignoring the pager.
            foreach (var m in AppHost.Services.Members.Search(SearchBox.Text, int.MaxValue, 0))
                sb.AppendLine(Csv.Join(m.Code, m.FirstName, m.LastName, m.Phone, m.Email, m.Level,
                    Csv.Num(m.Points), Csv.Num(m.TotalSpent), m.CreatedAt.ToString("yyyy-MM-dd")));

            FileDialogs.ExportCsv($"members_{DateTime.Now:yyyyMMdd}.csv", sb.ToString());
        }
    }
}
