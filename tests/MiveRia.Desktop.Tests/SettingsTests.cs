/*
 * Checks that AppSettings survives a Save and Load round trip and that the loaded choice shapes
 * CargoText.Build. Then checks that Load repairs settings files with unknown ids, an empty
 * selection or broken JSON. Both tests share one settings file, which TestSetup places in a fresh
 * temporary folder for the run.
 */
using MiveRia.Desktop.Services;

namespace MiveRia.Desktop.Tests;

public class SettingsTests
{
    [Fact]
    public void SavedChoiceOrderAndLayoutComeBackAndShapeTheSummary()
    {
        // These are the checked lines, in the order the summary must show them; the rest of the
        // catalog follows them unchecked.
        string[] first = ["dl_number", "driver_fio", "passport_number"];
        AppSettings saved = new()
        {
            // As the settings window saves them: every line in the user's order, the checked ones apart.
            SummaryLineOrder = first.Concat(SummaryLineCatalog.CatalogOrder().Except(first)).ToList(),
            SummaryLines = [.. first],
            ShowFieldTable = false,
            TableHeightShare = 0.5,
            DocumentListHeightShare = 0.3,
            PreviewColumnWidth = 512,
            ZoomPercent = 150,
        };
        saved.Save();

        AppSettings loaded = AppSettings.Load();
        Assert.Equal(saved.SummaryLineOrder, loaded.SummaryLineOrder);
        // OrderedEnabledIds must give the checked ids in the saved order, not in catalog order.
        Assert.Equal(first, loaded.OrderedEnabledIds());
        Assert.False(loaded.ShowFieldTable);
        Assert.Equal((0.5, 0.3, 512d, 150d), (loaded.TableHeightShare, loaded.DocumentListHeightShare, loaded.PreviewColumnWidth, loaded.ZoomPercent));

        DocSlice[] slices =
        [
            Slices.Of("INTPASSPORT_2014", "Last_name_ru=ИВАНОВ", "First_name_ru=ИВАН", "Licence_number=45 06 123456", "Issue_date=15.03.2005"),
            Slices.Of("DL_2014", "Licence_number=99 01 123456", "Issue_date=20.05.2019"),
        ];
        // Both slices carry Licence_number, yet the licence line takes the DL_2014 value and the
        // passport line takes the INTPASSPORT_2014 value. The lines come in the saved order,
        // separated by blank lines.
        Assert.Equal(
            Slices.Lines("ВУ: 99 01 123456", "", "Ф.И.О.: ИВАНОВ ИВАН", "", "Паспорт: 45 06 123456"),
            CargoText.Build(slices, loaded));
    }

    [Fact]
    public void LoadDropsUnknownLinesAddsNewDefaultsAndFallsBackToDefaults()
    {
        Slices.WriteSettings("""
            { "SummaryLines": ["ghost", "dl_number"], "SummaryLineOrder": ["ghost", "dl_number", "driver_fio"] }
            """);
        AppSettings loaded = AppSettings.Load();
        // The unknown "ghost" id is dropped. The ids the file named keep their order at the front.
        Assert.DoesNotContain("ghost", loaded.SummaryLines);
        Assert.Equal(["dl_number", "driver_fio"], loaded.SummaryLineOrder.Take(2));
        // driver_fio was named in the file, unchecked, so it stays off; passport_number never was.
        Assert.DoesNotContain("driver_fio", loaded.SummaryLines);
        Assert.Contains("passport_number", loaded.SummaryLines);
        Assert.DoesNotContain("stsback_owner", loaded.SummaryLines);

        string[] defaults = [.. SummaryLineCatalog.DefaultEnabled()];
        // An empty selection falls back to the catalog defaults, while other fields in the same
        // file are still read.
        Slices.WriteSettings("""{ "SummaryLines": [], "ZoomPercent": 80 }""");
        loaded = AppSettings.Load();
        Assert.Equal(defaults, loaded.SummaryLines);
        Assert.Equal(80, loaded.ZoomPercent);

        // Unparseable JSON resets every setting, so ZoomPercent returns to 100.
        Slices.WriteSettings("{ not json");
        loaded = AppSettings.Load();
        Assert.Equal(defaults, loaded.SummaryLines);
        Assert.Equal(100, loaded.ZoomPercent);
    }
}
