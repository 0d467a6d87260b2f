/*
 * Supplies one shared list-item template that shows an item's Label as wrapping text, and the
 * record that pairs a device with its label.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using CYDELIN.Feeder.Core;

namespace CYDELIN.Feeder;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Binds by property name, so it renders any item exposing Label, such as SdrListItem.
    /// </summary>
    private static readonly IDataTemplate SdrListItemTemplate = new FuncDataTemplate<object>(
        (_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Label"),
            TextWrapping = TextWrapping.Wrap
        });

    private sealed record SdrListItem(SdrDeviceMessage Device, string Label, bool UseIndex);
}
