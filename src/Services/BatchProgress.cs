namespace MiveRia.Desktop.Services;

/// <summary>
/// Состояние процесса распознавания для UI: какой кадр обрабатывается и общее
/// количество кадров в текущей партии.
/// </summary>
public sealed record BatchProgress(int FrameIndex, int FrameTotal, string Message);
