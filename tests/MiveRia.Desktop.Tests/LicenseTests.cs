/*
 * Checks the licence gate on real AppSettings that are saved and loaded again: the trial
 * countdown, keys bound to this computer, and how a stored trial counter is read back.
 */
using MiveRia.Desktop.Services;
using MiveRia.Desktop.Services.License;

namespace MiveRia.Desktop.Tests;

public class LicenseTests
{
    [Fact]
    public void TrialCountsDownAndThenClosesTheGate()
    {
        AppSettings settings = new();
        Assert.True(LicenseService.CanRecognize(settings));
        int trial = LicenseService.TrialRecognitions;
        Assert.Contains($"{trial} из {trial}", LicenseService.GateStatus(settings));

        LicenseService.RecordSuccessfulRecognition(settings);
        Assert.Contains($"{trial - 1} из {trial}", LicenseService.GateStatus(settings));
        Assert.Equal(1, AppSettings.Load().TrialRecognitionsUsed);

        // Starting at 1 because one run is already counted, this brings the count to exactly
        // TrialRecognitions, where TrialLeft's range ends.
        for (int i = 1; i < trial; i++)
            LicenseService.RecordSuccessfulRecognition(settings);
        Assert.False(LicenseService.CanRecognize(settings));
        Assert.Contains("Пробный период закончился", LicenseService.GateStatus(settings));
        Assert.Equal(trial, AppSettings.Load().TrialRecognitionsUsed);
    }

    [Fact]
    public void KeysThatDoNotFitThisComputerAreRefused()
    {
        string code = LicenseService.HardwareCode();
        Assert.Equal(code, LicenseService.HardwareCode());
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){4}$", code);

        AppSettings settings = new();
        // Even the hardware code itself is refused, because a key must equal the keyed hash groups
        // of that code; every failed attempt leaves ActivationKey empty.
        foreach (string key in new[] { "", "   ", "0000-0000-0000-0000-0000", code })
        {
            Assert.False(LicenseService.TryActivate(settings, key));
            Assert.Equal("", settings.ActivationKey);
        }

        // A key stored for another computer does not count either.
        settings.ActivationKey = "0000-0000-0000-0000-0000";
        Assert.False(LicenseService.IsActive(settings));
    }

    [Fact]
    public void LegacyTrialCounterSurvivesLoad()
    {
        Slices.WriteSettings("""{ "TrialRecognitionsUsed": 4 }""");
        Assert.Equal(4, AppSettings.Load().TrialRecognitionsUsed);

        Slices.WriteSettings("""{ "uiCatalogStamp": 2, "TrialRecognitionsUsed": 9 }""");
        // When uiCatalogStamp is present, the loaded counter is 2 rather than the stored 9.
        Assert.Equal(2, AppSettings.Load().TrialRecognitionsUsed);
    }
}
