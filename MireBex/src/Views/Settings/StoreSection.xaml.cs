/*
 * Lets the user edit store settings on a detached copy bound as the DataContext, rejecting a blank
 * store name and saving through the settings service.
 */
using System.Windows;
using System.Windows.Controls;
using MireBex.Core;
using MireBex.Core.Models;
using MireBex.Infrastructure;

namespace MireBex.Views.Settings;

public partial class StoreSection : UserControl
{
    private readonly StoreSettings _edit;

    public StoreSection()
    {
        InitializeComponent();
        AppHost.Services.Settings.Reload();
        _edit = SettingsCopy.Of(AppHost.Store);
        DataContext = _edit;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_edit.StoreName))
        {
            Prompt.Error(Loc.T("Error.NameRequired"));
            return;
        }
        if (Prompt.Try(() => AppHost.Services.Settings.SaveStore(_edit))) Toast.Success(Loc.T("Common.SavedOk"));
    }
}

public static class SettingsCopy
{
    /// <summary>
    /// Serializing and deserializing yields a new object graph, so edits bound to the copy leave
    /// the original untouched until it is saved.
    /// </summary>
    public static StoreSettings Of(StoreSettings s) => Json.Deserialize<StoreSettings>(Json.Serialize(s));
}
