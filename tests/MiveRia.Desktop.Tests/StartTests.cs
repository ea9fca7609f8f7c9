/*
 * Checks starting the recognizer. A session refuses batches before it loads. ModelsRoot finds the
 * models beside the app and names what an incomplete folder lacks. LoadAsync reports failure with
 * a message when pointed at an empty root.
 */
using MiveRia.Desktop.Services;

namespace MiveRia.Desktop.Tests;

public class StartTests
{
    [Fact]
    public async Task FindsTheModelsBesideTheAppAndLoadsTheRecognizer()
    {
        using RecognizerSession session = new();
        // Before a load succeeds, a batch returns no outcome and a fixed not-loaded error instead
        // of throwing.
        var (outcome, error) = await session.TryRunBatchAsync([], new AppSettings());
        Assert.Null(outcome);
        Assert.Equal("Распознаватель не загружен.", error);

        string? root = ModelsRoot.TryFindRepositoryRoot();
        Assert.NotNull(root);
        Assert.Null(ModelsRoot.MissingRuntimeHint(root));
        ModelsRoot.Apply(root);

        var (ok, _) = await session.LoadAsync();
        Assert.True(ok);
        Assert.True(session.IsReady);
    }

    [Fact]
    public async Task NamesWhatIsMissingAndReportsAFailedLoad()
    {
        string root = TestSetup.TempDir();
        string docs = Path.Combine(root, "document_processing");
        Directory.CreateDirectory(Path.Combine(docs, "models"));
        Assert.StartsWith("Не найдены веса ONNX", ModelsRoot.MissingRuntimeHint(root));

        // An empty detector.onnx is enough to move the hint on from the weights to the missing
        // templates.
        File.WriteAllBytes(Path.Combine(docs, "models", "detector.onnx"), []);
        Assert.Contains("templates", ModelsRoot.MissingRuntimeHint(root));

        // Pointing RDOCS_MODELS_ROOT at an empty folder makes LoadAsync fail without throwing.
        Environment.SetEnvironmentVariable("RDOCS_MODELS_ROOT", TestSetup.TempDir());
        using RecognizerSession session = new();
        var (ok, message) = await session.LoadAsync();
        Assert.False(ok);
        Assert.False(string.IsNullOrWhiteSpace(message));
        Assert.False(session.IsReady);
    }
}
