namespace ZalroLia.Windows.Diagnostics;

/// <summary>
/// Steps of a file drag across computers, named after the input coordinator's file-drag events.
/// </summary>
internal enum FileDragDiagnosticStage
{
    SourceCandidateStarted,
    EdgeRequested,
    Ready,
    DropRequested,
}
