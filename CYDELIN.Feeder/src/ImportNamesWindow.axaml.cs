/*
 * Shows the files in the order they will apply, lets the user move one earlier and toggle the two
 * options, and rebuilds the summary from a fresh McpImport after each change. Plan reads the
 * checkboxes when called, so Import returns an import built from the same inputs as the last
 * summary. Cancel leaves Result null.
 */
using System.Collections.Generic;
using System.Linq;
using CYDELIN.Feeder.Core;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace CYDELIN.Feeder;

/*
  Import the Names dialog.

  Files first, then the two options, then what would be done: the summary is
  last so it reflects Replace and Control the moment either changes.
*/
public partial class ImportNamesWindow : Window
{
    private readonly AddressBook _book;
    private readonly List<McpFile> _files;
    private readonly IReadOnlyList<string> _notes;

    /// <summary>The import to run, or null if Cancel was clicked.</summary>
    public McpImport? Result { get; private set; }

    // For the designer and the XAML loader.
    public ImportNamesWindow()
        : this(new AddressBook(), System.Array.Empty<McpFile>(), System.Array.Empty<string>())
    {
    }

    /// <param name="files">
    /// The files to apply; they are shown with the most entries first.
    /// </param>
    /// <param name="notes">What the files hold outside the address book.</param>
    public ImportNamesWindow(AddressBook book, IReadOnlyList<McpFile> files, IReadOnlyList<string> notes)
    {
        InitializeComponent();

        _book = book;
        // ToList makes a list owned here, so Move Up never reorders the caller's list; entry
        // counts 10, 40, 25 become 40, 25, 10.
        _files = files.OrderByDescending(f => f.Entries).ToList();
        _notes = notes;

        // One file or none leaves nothing to reorder.
        MoveUpButton.IsVisible = _files.Count > 1;

        // -1 starts with no selection, so Move Up does nothing until a file is picked.
        ShowPlan(-1);
    }

    private McpImport Plan() => new McpImport(_book, _files,
        ReplaceCheck.IsChecked == true, ControlCheck.IsChecked == true);

    private void ShowPlan(int selected)
    {
        // Renumbered from _files on every call, so the shown order always matches the order passed
        // to McpImport.
        FileList.ItemsSource = _files.Select((f, i) => $"{i + 1}. {f.FileName}: {f.Counts}").ToList();
        FileList.SelectedIndex = selected;

        // The files' notes first, then what Import will do.
        SummaryText.Text = string.Join(System.Environment.NewLine, _notes.Concat(Plan().Summary()));
    }

    private void OnMoveUpClicked(object? sender, RoutedEventArgs e)
    {
        int at = FileList.SelectedIndex;
        if (at < 1)
        {
            return; // Off the top already, or nothing selected.
        }

        (_files[at - 1], _files[at]) = (_files[at], _files[at - 1]);
        // The selection follows the moved file: moving index 2 selects index 1.
        ShowPlan(at - 1);
    }

    private void OnOptionClicked(object? sender, RoutedEventArgs e)
    {
        // Keep the selection where it was.
        ShowPlan(FileList.SelectedIndex);
    }

    private void OnImportClicked(object? sender, RoutedEventArgs e)
    {
        Result = Plan();
        Close();
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e) => Close();
}
