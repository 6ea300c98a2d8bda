using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MireBex.ViewModels;

namespace MireBex.CustomControl
{
    /// <summary>
    /// Page buttons and a page-size choice for a <see cref="Paging"/> set as DataContext. The
    /// template (implicit style in Themes/Shared.xaml) binds PageIndex, PageCount, TotalCount
    /// and PageSize; the buttons below move PageIndex, which Paging clamps.
    /// </summary>
    public class Pager : Control
    {
        /// <summary>Page sizes offered, smallest first.</summary>
        public static readonly int[] PageSizes = { 20, 50, 100, 200 };

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            Wire("PART_First", p => 1);
            Wire("PART_Previous", p => p.PageIndex - 1);
            Wire("PART_Next", p => p.PageIndex + 1);
            Wire("PART_Last", p => p.PageCount);
        }

        private void Wire(string name, Func<Paging, int> page)
        {
            if (GetTemplateChild(name) is ButtonBase button)
                button.Click += (s, e) => { if (DataContext is Paging p) p.PageIndex = page(p); };
        }
    }
}
