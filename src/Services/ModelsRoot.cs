/*
 * Finds the folder holding document_processing/models by walking up from the application
 * directory. It checks that ONNX weights and page-registration templates are present, and
 * publishes the chosen root through the RDOCS_MODELS_ROOT environment variable.
 */
namespace MiveRia.Desktop.Services;

public static class ModelsRoot
{
    public static string? TryFindRepositoryRoot()
    {
        DirectoryInfo? dir = new(AppContext.BaseDirectory);
        // Starts at the base directory itself and climbs one parent at a time up to the drive
        // root.
        while (dir is not null)
        {
            string docs = Path.Combine(dir.FullName, "document_processing");
            if (Directory.Exists(Path.Combine(docs, "models")))
                return dir.FullName;

            dir = dir.Parent;
        }

        return null;
    }

    public static bool HasOnnxWeights(string root)
    {
        string modelsDir = Path.Combine(root, "document_processing", "models");
        if (!Directory.Exists(modelsDir))
            return false;

        // Any .onnx file at any depth under models counts.
        return Directory.EnumerateFiles(modelsDir, "*.onnx", SearchOption.AllDirectories).Any();
    }

    public static string? MissingRuntimeHint(string root)
    {
        string docsRoot = Path.Combine(root, "document_processing");
        string templates = Path.Combine(docsRoot, "pipeline_modules", "page_registration", "templates");

        // Weights are checked before templates, so only the first missing item is reported; null
        // means both are present.
        if (!HasOnnxWeights(root))
        {
            return "Не найдены веса ONNX в " +
                   Path.Combine(docsRoot, "models") + ".";
        }

        if (!Directory.Exists(templates))
        {
            return "Рядом с программой нет document_processing\\pipeline_modules\\page_registration\\templates.";
        }

        return null;
    }

    public static void Apply(string root)
    {
        // The variable is set for the current process.
        Environment.SetEnvironmentVariable("RDOCS_MODELS_ROOT", root);
    }
}
