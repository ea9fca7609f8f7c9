/*
 * Runs the document-recognition window. On load it finds the models directory, loads the
 * recognizer session, and opens file input only when the session is ready and the license check
 * allows it. Files come from the browse dialog or drag-and-drop and go through ProcessPathsAsync,
 * which validates every path, clears the old results, runs a batch and fills the field grid,
 * document list, preview and cargo summary. The last batch's payloads, slices and documents are
 * kept so that JSON export, summary rebuilds and preview selection can use them later. Layout
 * shares and zoom are read from settings at construction and written back on splitter drags and on
 * close.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MiveRia.Desktop.Models;
using MiveRia.Desktop.Services;
using MiveRia.Desktop.Services.License;
using Microsoft.Win32;
using RussianDocs.DocumentProcessing.ViewModel;

namespace MiveRia.Desktop;

public partial class MainWindow : Window
{
    private static readonly JsonSerializerOptions JsonSaveOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
    private readonly RecognizerSession _session = new();
    /// <summary>
    /// Bound to FieldsGrid in the constructor, so Clear and Add on this collection update the grid
    /// directly.
    /// </summary>
    private readonly ObservableCollection<FieldRow> _fields = new();
    private readonly AppSettings _settings;

    /// <summary>
    /// Results of the last batch: cleared when a run fails with an error, used by the JSON export
    /// (payloads) and by RebuildSummaryFromSlices (slices).
    /// </summary>
    private IReadOnlyList<Payload> _lastPayloads = Array.Empty<Payload>();
    private IReadOnlyList<DocSlice> _lastSlices = Array.Empty<DocSlice>();
    private List<DocumentPreviewItem> _documents = new();
    private string _cargoSummary = "";
    /// <summary>
    /// True only while LoadModelsAsync awaits the session; CanAcceptFile refuses files during that
    /// time.
    /// </summary>
    private bool _modelsLoading;
    /// <summary>
    /// Mirrors the last value given to SetInputEnabled and is part of the CanAcceptFile gate.
    /// </summary>
    private bool _inputEnabled;
    /// <summary>
    /// While true, ZoomSlider_ValueChanged ignores slider changes made by code, so they are not
    /// applied and stored a second time.
    /// </summary>
    private bool _syncingZoom;

    public MainWindow()
    {
        _settings = AppSettings.Load();

        // XAML loading can raise the slider's ValueChanged, and the flag makes that event do
        // nothing during InitializeComponent.
        _syncingZoom = true;
        InitializeComponent();
        _syncingZoom = false;

        FieldsGrid.ItemsSource = _fields;
        ApplyLayoutFromSettings();
        ApplyZoomFromSettings();
    }

    public void DisposeRecognizer() => _session.Dispose();

    private void ApplyLayoutFromSettings()
    {
        ApplyFieldTableVisibility();

        // The preview column is never narrower than 220 pixels, whatever width is stored.
        PreviewColumn.Width = new GridLength(Math.Max(220, _settings.PreviewColumnWidth));

        // The stored share is clamped to 0.15..0.65, and the image row takes the rest as star
        // space: a stored 0.9 gives list 0.65* and image 0.35*.
        var share = Math.Clamp(_settings.DocumentListHeightShare, 0.15, 0.65);
        DocumentListRow.Height = new GridLength(share, GridUnitType.Star);
        PreviewImageRow.Height = new GridLength(1 - share, GridUnitType.Star);
    }

    private void ApplyFieldTableVisibility()
    {
        // When the table is hidden, its row collapses to zero with MinHeight reset from 80 to 0,
        // and the summary takes all the star space.
        if (_settings.ShowFieldTable)
        {
            FieldsGrid.Visibility = Visibility.Visible;
            TableSplitter.Visibility = Visibility.Visible;
            TableRow.MinHeight = 80;
            // A share of 0.3, for example, gives the table 0.3* and the summary 0.7*.
            var tableShare = Math.Clamp(_settings.TableHeightShare, 0.2, 0.8);
            TableRow.Height = new GridLength(tableShare, GridUnitType.Star);
            SummaryRow.Height = new GridLength(1 - tableShare, GridUnitType.Star);
        }
        else
        {
            FieldsGrid.Visibility = Visibility.Collapsed;
            TableSplitter.Visibility = Visibility.Collapsed;
            TableRow.MinHeight = 0;
            TableRow.Height = new GridLength(0);
            SummaryRow.Height = new GridLength(1, GridUnitType.Star);
        }
    }

    private void ApplyZoomFromSettings()
    {
        var percent = ZoomScale.ClampPercent(_settings.ZoomPercent);
        ApplyZoomPercent(percent, persist: false);
    }

    private void ApplyZoomPercent(double percent, bool persist)
    {
        // The percent is clamped, then rounded, then converted to the slider's own scale with
        // SliderFromPercent; the preview scale factor is percent / 100.
        percent = Math.Round(ZoomScale.ClampPercent(percent));

        // Setting ZoomSlider.Value raises ValueChanged, and the flag keeps that handler from
        // applying and persisting the same value again.
        _syncingZoom = true;
        ZoomSlider.Value = ZoomScale.SliderFromPercent(percent);
        ZoomPercentText.Text = $"{percent:0}%";
        var scale = percent / 100.0;
        PreviewScale.ScaleX = scale;
        PreviewScale.ScaleY = scale;
        _syncingZoom = false;

        // Startup passes persist: false because the value already comes from settings; the
        // mouse-wheel path passes true.
        if (persist)
            _settings.ZoomPercent = percent;
    }

    /// <summary>
    /// On load, input stays disabled with a status message when no models root is found or the
    /// runtime hint reports a problem. Otherwise the root is applied and the models are loaded.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        var root = ModelsRoot.TryFindRepositoryRoot();
        if (root is null)
        {
            SetStatus("Не найден каталог document_processing/models. Запускайте из сборки проекта или задайте структуру репозитория.");
            SetInputEnabled(false);
            return;
        }

        var hint = ModelsRoot.MissingRuntimeHint(root);
        if (hint is not null)
        {
            SetStatus(hint);
            SetInputEnabled(false);
            return;
        }

        ModelsRoot.Apply(root);
        await LoadModelsAsync();
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        SaveLayoutToSettings();
        _settings.Save();
    }

    /// <summary>
    /// Turns actual pixel sizes back into star shares. Pairs summing to 1 pixel or less are
    /// skipped, which avoids division by zero before layout. The table share is stored only while
    /// the table is shown, because a hidden row measures 0 and would store 0.
    /// </summary>
    private void SaveLayoutToSettings()
    {
        if (_settings.ShowFieldTable)
        {
            var th = TableRow.ActualHeight;
            var sh = SummaryRow.ActualHeight;
            var thSum = th + sh;
            if (thSum > 1)
                _settings.TableHeightShare = th / thSum;
        }

        if (PreviewColumn.ActualWidth > 0)
            _settings.PreviewColumnWidth = PreviewColumn.ActualWidth;

        var lh = DocumentListRow.ActualHeight;
        var ih = PreviewImageRow.ActualHeight;
        var lhSum = lh + ih;
        if (lhSum > 1)
            _settings.DocumentListHeightShare = lh / lhSum;

        // Zoom is read back from the slider and converted to a rounded percent.
        _settings.ZoomPercent = Math.Round(ZoomScale.PercentFromSlider(ZoomSlider.Value));
    }

    /// <summary>
    /// Each splitter drag saves the whole layout at once, not only on close.
    /// </summary>
    private void HorizontalSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        SaveLayoutToSettings();
        _settings.Save();
    }

    private void VerticalSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        SaveLayoutToSettings();
        _settings.Save();
    }

    private void PreviewListSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        SaveLayoutToSettings();
        _settings.Save();
    }

    private async Task LoadModelsAsync()
    {
        // The flag and the disabled input block drops while the session loads. On failure input
        // stays off, and on success ApplyLicenseGate decides whether it opens.
        _modelsLoading = true;
        SetBusy(true, "Загрузка моделей…");
        SetInputEnabled(false);

        var (ok, error) = await _session.LoadAsync();
        _modelsLoading = false;
        SetBusy(false);

        if (!ok)
        {
            SetStatus("Не удалось загрузить модели: " + error);
            SetInputEnabled(false);
            return;
        }

        ApplyLicenseGate();
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        if (!CanAcceptFile())
            return;

        var dlg = new OpenFileDialog
        {
            Filter = InputPaths.OpenFileFilter,
            Multiselect = true
        };

        // The task is not awaited; ProcessPathsAsync reports its outcome through the status text.
        if (dlg.ShowDialog() == true && dlg.FileNames.Length > 0)
            _ = ProcessPathsAsync(dlg.FileNames);
    }

    private void DropZone_DragEnter(object sender, DragEventArgs e)
    {
        // Copy is offered only when a file list is dragged and input is accepted; None shows the
        // no-drop cursor.
        if (CanAcceptFile() && e.Data.GetDataPresent(DataFormats.FileDrop))
            e.Effects = DragDropEffects.Copy;
        else
            e.Effects = DragDropEffects.None;
    }

    /// <summary>
    /// DragOver repeats the same check, since the effect is re-evaluated as the cursor moves.
    /// </summary>
    private void DropZone_DragOver(object sender, DragEventArgs e) => DropZone_DragEnter(sender, e);

    private async void DropZone_Drop(object sender, DragEventArgs e)
    {
        if (!CanAcceptFile() || !e.Data.GetDataPresent(DataFormats.FileDrop))
            return;

        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
            return;

        await ProcessPathsAsync(paths);
    }

    /// <summary>
    /// Common gate for every entry point: input enabled, models not loading, no batch running,
    /// session ready and recognition allowed by the license.
    /// </summary>
    private bool CanAcceptFile() =>
        _inputEnabled && !_modelsLoading && !_session.IsRunning && _session.IsReady
        && MiveRia.Desktop.Services.License.LicenseService.CanRecognize(_settings);

    /// <summary>
    /// Status shows the license gate text whenever the session is ready, and input opens only if
    /// recognition is allowed.
    /// </summary>
    private void ApplyLicenseGate()
    {
        if (!_session.IsReady)
        {
            SetInputEnabled(false);
            return;
        }

        var ok = MiveRia.Desktop.Services.License.LicenseService.CanRecognize(_settings);
        SetInputEnabled(ok);
        SetStatus(MiveRia.Desktop.Services.License.LicenseService.GateStatus(_settings));
    }

    private async Task ProcessPathsAsync(string[] paths)
    {
        // Checked again because this method runs after a dialog or a drop, when the state may have
        // changed.
        if (!CanAcceptFile())
            return;

        var validated = new List<string>();
        // Every path is validated before anything changes. The first invalid path stops the whole
        // run with its reason, so no files are processed.
        foreach (var raw in paths)
        {
            var reason = InputPaths.ValidateForRun(raw);
            if (reason is not null)
            {
                SetStatus(reason);
                return;
            }

            validated.Add(raw);
        }

        // Old results are cleared before the batch, so the grid, list and preview never mix two
        // runs.
        SetInputEnabled(false);
        SetResultButtonsEnabled(false);
        SetBusy(true, "Подготовка файлов…");
        _fields.Clear();
        _cargoSummary = "";
        CargoSummaryBox.Clear();
        DocTypeText.Text = "—";
        _documents = new List<DocumentPreviewItem>();
        DocumentList.ItemsSource = null;

        PreviewImage.Source = null;
        PreviewTitleText.Text = "Превью документа";

        // Progress<T> created on the UI thread posts its callbacks back to that thread, so
        // SetStatus is safe to call from there.
        var progress = new Progress<BatchProgress>(p => SetStatus(p.Message));
        var (outcome, busyError) = await _session.TryRunBatchAsync(validated, _settings, progress);
        SetBusy(false);

        // A null outcome with no error means another run was in progress; with an error, the
        // stored payloads and slices are also cleared.
        if (outcome is null)
        {
            if (busyError is null)
                SetStatus("Распознавание уже выполняется — повторный запуск проигнорирован.");
            else
            {
                SetStatus("Ошибка: " + busyError);
                _lastPayloads = Array.Empty<Payload>();
                _lastSlices = Array.Empty<DocSlice>();
            }

            RestoreInputAfterRun();
            return;
        }

        ApplyBatchOutcome(outcome);
        // The run is recorded with the license service before input is restored, so the gate
        // re-checks against the updated state.
        MiveRia.Desktop.Services.License.LicenseService.RecordSuccessfulRecognition(_settings);
        RestoreInputAfterRun();

        // When the license is not active, the gate text is appended to the batch status.
        if (!MiveRia.Desktop.Services.License.LicenseService.IsActive(_settings))
            SetStatus(outcome.StatusMessage + " " + MiveRia.Desktop.Services.License.LicenseService.GateStatus(_settings));
    }

    private void RestoreInputAfterRun()
    {
        SetInputEnabled(_session.IsReady && MiveRia.Desktop.Services.License.LicenseService.CanRecognize(_settings));
    }

    private void ApplyBatchOutcome(BatchRunOutcome outcome)
    {
        _lastPayloads = outcome.Payloads;
        _lastSlices = outcome.Slices;
        _cargoSummary = outcome.CargoSummaryText;
        // Copied into a list so that FirstOrDefault lookups and index access work on a fixed
        // snapshot.
        _documents = outcome.Documents.ToList();

        _fields.Clear();
        foreach (var row in outcome.Rows)
            _fields.Add(row);

        CargoSummaryBox.Text = _cargoSummary;
        DocTypeText.Text = outcome.StatusMessage;

        DocumentList.ItemsSource = _documents;
        // The first document is selected and previewed so the preview is never blank after a run
        // that produced documents.
        if (_documents.Count > 0)
        {
            DocumentList.SelectedIndex = 0;
            ShowDocumentPreview(_documents[0]);
        }

        SetResultButtonsEnabled(true);
        SetStatus(outcome.StatusMessage);
    }

    private void RebuildSummaryFromSlices()
    {
        // With no slices there has been no successful run, and the summary is left as it is.
        if (_lastSlices.Count == 0)
            return;

        _cargoSummary = CargoText.Build(_lastSlices, _settings);
        CargoSummaryBox.Text = _cargoSummary;
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SettingsWindow(_settings) { Owner = this };
        // After saved settings, the layout is reapplied and the summary is rebuilt, because
        // CargoText.Build takes the settings into account.
        if (dlg.ShowDialog() == true && dlg.Saved)
        {
            ApplyLayoutFromSettings();
            RebuildSummaryFromSlices();
            SetStatus(MiveRia.Desktop.Services.License.LicenseService.IsActive(_settings)
                ? "Настройки сохранены."
                : "Настройки сохранены. " + MiveRia.Desktop.Services.License.LicenseService.GateStatus(_settings));
        }

        // The license gate is re-applied even when the dialog was cancelled.
        if (_session.IsReady)
            ApplyLicenseGate();
    }


    private void FieldsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Choosing a field row jumps to its source document by DocId; rows with no DocId or an
        // unknown one are ignored.
        if (FieldsGrid.SelectedItem is not FieldRow row || string.IsNullOrEmpty(row.DocId))
            return;

        var doc = _documents.FirstOrDefault(d => d.Id == row.DocId);
        if (doc is null)
            return;

        SelectDocumentInList(doc);
        ShowDocumentPreview(doc);
    }

    private void DocumentList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DocumentList.SelectedItem is DocumentPreviewItem doc)
            ShowDocumentPreview(doc);
    }

    private void SelectDocumentInList(DocumentPreviewItem doc)
    {
        // Assigning a different item raises DocumentList_SelectionChanged, which shows the preview
        // a second time; the reference check skips a no-op assignment.
        if (!ReferenceEquals(DocumentList.SelectedItem, doc))
            DocumentList.SelectedItem = doc;
    }

    private void ShowDocumentPreview(DocumentPreviewItem doc)
    {
        PreviewTitleText.Text = doc.Title;
        PreviewImage.Source = doc.Canvas;
    }

    private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // These elements can still be null when the event fires during InitializeComponent.
        if (_syncingZoom || ZoomPercentText is null || PreviewScale is null)
            return;

        var percent = Math.Round(ZoomScale.PercentFromSlider(e.NewValue));
        ZoomPercentText.Text = $"{percent:0}%";
        var v = percent / 100.0;
        PreviewScale.ScaleX = v;
        PreviewScale.ScaleY = v;
        _settings.ZoomPercent = percent;
    }

    private void PreviewPanel_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only Ctrl alone zooms, not Ctrl+Shift. Each wheel event moves exactly one step whatever
        // the size of Delta, and marking it handled stops the panel from scrolling.
        if (Keyboard.Modifiers != ModifierKeys.Control)
            return;

        var percent = ZoomScale.PercentFromSlider(ZoomSlider.Value);
        var step = e.Delta > 0 ? ZoomScale.WheelStepPercent : -ZoomScale.WheelStepPercent;
        ApplyZoomPercent(percent + step, persist: true);
        e.Handled = true;
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is copied when the summary is empty or whitespace; clipboard failures are shown
        // in the status text.
        if (string.IsNullOrWhiteSpace(_cargoSummary))
            return;

        try
        {
            ClipboardText.Set(_cargoSummary, this);
            SetStatus("Сводка скопирована в буфер обмена.");
        }
        catch (Exception ex)
        {
            SetStatus("Не удалось скопировать: " + ex.Message);
        }
    }

    private void SaveJsonButton_Click(object sender, RoutedEventArgs e)
    {
        if (_lastPayloads.Count == 0)
            return;

        var dlg = new SaveFileDialog
        {
            Filter = "JSON (*.json)|*.json",
            FileName = "recognition.json"
        };

        if (dlg.ShowDialog() != true)
            return;

        try
        {
            // All payloads are written as one JSON array. Encoding.UTF8 writes a byte-order mark
            // at the start of the file.
            var json = JsonSerializer.Serialize(_lastPayloads, JsonSaveOptions);
            File.WriteAllText(dlg.FileName, json, Encoding.UTF8);
            SetStatus("JSON сохранён: " + dlg.FileName);
        }
        catch (Exception ex)
        {
            SetStatus("Не удалось сохранить JSON: " + ex.Message);
        }
    }

    private void SetInputEnabled(bool enabled)
    {
        // AllowDrop off stops drop events entirely, and IsEnabled also greys out the zone.
        _inputEnabled = enabled;
        BrowseButton.IsEnabled = enabled;
        DropZone.IsEnabled = enabled;
        DropZone.AllowDrop = enabled;
    }

    private void SetResultButtonsEnabled(bool enabled)
    {
        CopyButton.IsEnabled = enabled;
        SaveJsonButton.IsEnabled = enabled;
    }

    private void SetBusy(bool busy, string? statusWhileBusy = null)
    {
        // The status text changes only when a busy message is given; hiding the bar leaves the
        // status text as it is.
        if (busy)
        {
            BusyProgress.Visibility = Visibility.Visible;
            BusyProgress.IsIndeterminate = true;
            if (statusWhileBusy is not null)
                StatusText.Text = statusWhileBusy;
        }
        else
        {
            BusyProgress.IsIndeterminate = false;
            BusyProgress.Visibility = Visibility.Collapsed;
        }
    }

    private void SetStatus(string message) => StatusText.Text = message;
}
