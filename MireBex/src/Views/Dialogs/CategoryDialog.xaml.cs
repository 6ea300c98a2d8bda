/*
 * Edits a category's name, tile color and minimum age on a copy, so the dialog never writes to the
 * Category it was given. The constructor fills the name box, the age list from AgeOptions and the
 * color list from Palette. OnSave writes the choices back to the copy and saves it through the
 * categories service, and it accepts only when Prompt.Try succeeds.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using MireBex.Core.Models;
using MireBex.CustomControl;
using MireBex.Infrastructure;

namespace MireBex.Views.Dialogs
{
    public partial class CategoryDialog : DialogWindow
    {
        /// <summary>Палитра заливки плиток категории — открытые пастельные тона под чёрный текст.</summary>
        public static readonly string[] Palette =
        {
            "#FFFFFF", "#FFB3B3", "#FFD8B3", "#FFF2CC", "#D4EDDA",
            "#B3E5E0", "#B3D9E6", "#C7D2FE", "#E6CCE6", "#E5E7EB",
        };

        private readonly Category _edit;

        /// <summary>Допустимые значения возрастного ограничения (0 и типовые цензы), с текущим в списке.</summary>
        public static List<KeyValuePair<int, string>> AgeOptions(int current)
        {
            // A nonstandard current age is added and sorted in so the stored value stays
            // selectable. For example, 20 gives 0, 16, 18, 19, 20, 21, and 0 is labelled as no
            // restriction.
            var values = new List<int> { 0, 16, 18, 19, 21 };
            if (!values.Contains(current)) values.Add(current);
            values.Sort();
            return values.ConvertAll(a => new KeyValuePair<int, string>(a, a == 0 ? Loc.T("Age.None") : Loc.F("Age.Plus", a)));
        }

        public CategoryDialog(Category category)
        {
            InitializeComponent();
            _edit = new Category
            {
                Id = category.Id,
                Name = category.Name,
                Color = category.Color,
                SortOrder = category.SortOrder,
                Active = category.Active,
                MinAge = category.MinAge,
                CreatedAt = category.CreatedAt,
            };

            Title = Loc.T(string.IsNullOrEmpty(category.Name) ? "Categories.Add" : "Categories.Edit");
            NameBox.Text = _edit.Name;
            AgeBox.ItemsSource = AgeOptions(_edit.MinAge);
            AgeBox.SelectedValue = _edit.MinAge;
            Colors.ItemsSource = Palette;
            // Palette entries are uppercase, so the color is uppercased before the lookup. A null
            // or unknown color gives -1, which is clamped to the first entry.
            Colors.SelectedIndex = Math.Max(0, Array.IndexOf(Palette, (_edit.Color ?? "#FFFFFF").ToUpperInvariant()));
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            _edit.Name = NameBox.Text;
            _edit.Color = Colors.SelectedItem as string;
            // If no age is selected, it falls back to 0.
            _edit.MinAge = (AgeBox.SelectedValue as int?) ?? 0;

            if (Prompt.Try(() => AppHost.Services.Categories.Save(_edit))) Accept();
        }
    }
}
