/*
 * Modal dialog that edits an AppSettings instance: the field-table checkbox, plus the order and
 * on/off state of summary lines shown in LinesList through Lines. Edits stay in Lines until Save
 * copies them into the instance, calls its Save and closes with a true DialogResult. Cancel closes
 * without touching the instance. The license button opens ActivationWindow on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using MiveRia.Desktop.Services;

namespace MiveRia.Desktop;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// This is the caller's object, so the values written on Save are visible to the caller after
    /// the dialog closes.
    /// </summary>
    private readonly AppSettings _settings;

    public bool Saved { get; private set; }

    public ObservableCollection<LineItem> Lines { get; } = new();

    /// <summary>
    /// InitializeComponent must run before the named controls are touched; selecting the first row
    /// gives the move buttons a target.
    /// </summary>
    public SettingsWindow(AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        ShowTableCheck.IsChecked = _settings.ShowFieldTable;
        RebuildLines(_settings.SummaryLineOrder, new HashSet<string>(_settings.SummaryLines, StringComparer.Ordinal));
        LinesList.ItemsSource = Lines;
        if (Lines.Count > 0)
            LinesList.SelectedIndex = 0;
    }

    /// <summary>
    /// Lists each catalog entry exactly once: ids from order come first, the rest follow in catalog
    /// order, and ids absent from the catalog are skipped. Example: order [C, X, C] with catalog
    /// [A, B, C] gives C, A, B.
    /// </summary>
    private void RebuildLines(IReadOnlyList<string> order, HashSet<string> enabled)
    {
        Lines.Clear();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var catalog = SummaryLineCatalog.All.ToDictionary(x => x.Id, StringComparer.Ordinal);
        foreach (var id in order.Concat(SummaryLineCatalog.CatalogOrder()))
        {
            if (!seen.Add(id))
                continue;
            if (!catalog.TryGetValue(id, out var def))
                continue;
            Lines.Add(new LineItem
            {
                Id = def.Id,
                Title = def.Title,
                IsEnabled = enabled.Contains(def.Id)
            });
        }
    }

    /// <summary>
    /// Only flips the rows; LineItem's notification updates the checkboxes, and nothing is stored
    /// until Save.
    /// </summary>
    private void EnableAllButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var line in Lines)
            line.IsEnabled = true;
    }

    /// <summary>
    /// Restores catalog order and default states in the list only; the settings file stays
    /// untouched until Save.
    /// </summary>
    private void ResetDefaultsButton_Click(object sender, RoutedEventArgs e)
    {
        var defaults = SummaryLineCatalog.DefaultEnabled();
        RebuildLines(SummaryLineCatalog.CatalogOrder(), defaults);
        if (Lines.Count > 0)
            LinesList.SelectedIndex = 0;
    }

    private void MoveUpButton_Click(object sender, RoutedEventArgs e) => MoveSelected(-1);

    private void MoveDownButton_Click(object sender, RoutedEventArgs e) => MoveSelected(1);

    /// <summary>
    /// A move with nothing selected or past either end is ignored; reselecting the moved row keeps
    /// repeated presses acting on the same item.
    /// </summary>
    private void MoveSelected(int delta)
    {
        if (LinesList.SelectedItem is not LineItem line)
            return;
        var from = Lines.IndexOf(line);
        var to = from + delta;
        if (from < 0 || to < 0 || to >= Lines.Count)
            return;
        Lines.Move(from, to);
        LinesList.SelectedItem = line;
        LinesList.ScrollIntoView(line);
    }

    /// <summary>
    /// The order keeps disabled rows too, so the next Load treats them as known and leaves them
    /// off. If every row is disabled, the enabled list is saved empty and Load later replaces it
    /// with the defaults.
    /// </summary>
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        _settings.ShowFieldTable = ShowTableCheck.IsChecked == true;
        _settings.SummaryLineOrder = Lines.Select(x => x.Id).ToList();
        _settings.SummaryLines = Lines.Where(x => x.IsEnabled).Select(x => x.Id).ToList();
        _settings.Save();
        Saved = true;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Edits made in Lines are discarded, and _settings stays as it was.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void LicenseButton_Click(object sender, RoutedEventArgs e)
    {
        new ActivationWindow(_settings) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Row model for LinesList; PropertyChanged lets bindings pick up IsEnabled changes made in
    /// code, such as the enable-all button.
    /// </summary>
    public sealed class LineItem : INotifyPropertyChanged
    {
        private bool _isEnabled;

        public required string Id { get; init; }

        public required string Title { get; init; }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled == value)
                    return;
                _isEnabled = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
