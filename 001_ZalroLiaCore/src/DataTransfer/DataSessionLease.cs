namespace ZalroLia.Core.DataTransfer;

/// <summary>
/// A paid data session as it stood when taken: its licence session token and a cancellation that
/// fires when that connection ends.
/// </summary>
public sealed record DataSessionLease(Guid Session, CancellationToken Token);
