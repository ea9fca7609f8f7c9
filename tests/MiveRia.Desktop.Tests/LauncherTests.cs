using System.Diagnostics;
using System.Runtime.Versioning;

namespace MiveRia.Desktop.Tests;

// The app is stood in for by a shell script, which runs on Linux.
[SupportedOSPlatform("linux")]
public class LauncherTests
{
    [Fact]
    public void StartsTheAppBesideItselfWithTheArgumentsAndReturnsItsExitCode()
    {
        // The built launcher in a folder of its own, with a script standing in as app/MiveRia.Desktop.exe.
        string dir = TestSetup.TempDir();
        foreach (string file in new[] { "MiveRia.dll", "MiveRia.runtimeconfig.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(dir, file));
        string app = Path.Combine(dir, "app", "MiveRia.Desktop.exe");
        string received = Path.Combine(dir, "received.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(app)!);
        File.WriteAllText(app, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{received}'\nexit 7\n");
        File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        ProcessStartInfo start = new("dotnet") { WorkingDirectory = TestSetup.TempDir() };
        foreach (string arg in new[] { Path.Combine(dir, "MiveRia.dll"), "скан 1.pdf", "say \"hi\"" })
            start.ArgumentList.Add(arg);
        using Process launcher = Process.Start(start)!;
        launcher.WaitForExit();

        Assert.Equal(7, launcher.ExitCode);
        Assert.Equal(["скан 1.pdf", "say \"hi\""], File.ReadAllLines(received));
    }
}
