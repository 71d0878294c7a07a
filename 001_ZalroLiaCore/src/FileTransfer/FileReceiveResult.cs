namespace ZalroLia.Core.FileTransfer;

public enum FileReceiveStatus
{
    /// <summary>Chunks are missing; ResumeMap names them.</summary>
    NeedsResume,
    Receiving,
    /// <summary>Every file passed its SHA-256 check and was published under CompletedPath.</summary>
    Completed,
    Rejected,
    Failed,
    /// <summary>Authorisation ended; published files and the unpublished stage are kept.</summary>
    AuthorizationLost
}

/// <summary>What one frame did to an incoming transfer.</summary>
public sealed record FileReceiveResult(FileReceiveStatus Status)
{
    public FileResumeMap? ResumeMap { get; init; }

    public FileTransferProgress? Progress { get; init; }

    /// <summary>The folder under which every entry's relative path now exists.</summary>
    public string? CompletedPath { get; init; }

    public string? RejectionReason { get; init; }
}
