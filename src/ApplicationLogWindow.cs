using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace TViewAlertsCopier;

/// <summary>
/// The LOG window: the application log's history and, live, each new entry, with the whole text of
/// the selected entry below the table.
/// </summary>
internal sealed class ApplicationLogWindow : Window
{
    private readonly ObservableCollection<ApplicationLogEntry> entries;

    internal ApplicationLogWindow(ApplicationLog log)
    {
        Title = $"LOG — {Program.WindowTitle}";
        Theme.Apply(this);
        Width = 900;
        Height = 540;
        ShowInTaskbar = false;

        var table = Theme.Table("ApplicationLogRows");
        foreach (var (header, path) in new[] { ("DATE", nameof(ApplicationLogEntry.Date)), ("TIME", nameof(ApplicationLogEntry.Time)),
                 ("LEVEL", nameof(ApplicationLogEntry.Level)), ("MESSAGE", nameof(ApplicationLogEntry.Message)) })
            table.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(path) { Mode = BindingMode.OneWay },
                Width = header == "MESSAGE" ? new(1, DataGridLengthUnitType.Star) : DataGridLength.Auto
            });
        // The snapshot is taken once; later entries come only through Added, so a reopened window
        // shows each entry once.
        entries = new(log.Snapshot());
        table.ItemsSource = entries;

        var message = new TextBox
        {
            Name = "ApplicationLogMessage",
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Height = 120,
            Margin = new(0, 10, 0, 0),
            Background = Theme.Brush("#1B2027"),
            Foreground = Theme.Foreground,
            BorderBrush = Theme.Brush("#2E3540")
        };
        table.SelectionChanged += (_, _) => message.Text = (table.SelectedItem as ApplicationLogEntry)?.Message ?? "";

        var layout = new Grid { Margin = new(14) };
        layout.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
        layout.Children.Add(table);
        Grid.SetRow(message, 1);
        layout.Children.Add(message);
        Content = layout;

        log.Added += Added;
        Closed += (_, _) => log.Added -= Added;
    }

    /// <summary>
    /// Added is raised on the recording thread; an entry recorded on this window's thread is shown
    /// at once.
    /// </summary>
    private void Added(ApplicationLogEntry entry)
    {
        if (Dispatcher.CheckAccess())
            entries.Add(entry);
        else
            Dispatcher.InvokeAsync(() => entries.Add(entry));
    }
}
