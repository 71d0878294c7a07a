namespace ZalroLia.Core.Session;

/// <summary>Who drives this computer's outgoing input.</summary>
public enum ControlState
{
    /// <summary>Input handling is not running.</summary>
    Stopped,
    Local,
    /// <summary>A remote start was sent; local input is not handed over yet.</summary>
    RemotePending,
    Remote,
    /// <summary>Control is on its way back to this computer.</summary>
    Recovering
}

/// <summary>
/// Local → RemotePending → Remote, and from either remote state through Recovering back to Local.
/// A step out of this order throws InvalidOperationException; Stop is allowed from any state.
/// StateChanged is raised after each change, outside the lock.
/// </summary>
public sealed class ControlStateMachine
{
    private readonly object sync = new();
    private volatile ControlState state = ControlState.Stopped;

    public event Action<ControlState>? StateChanged;

    public ControlState State => state;

    public bool IsRemote => state == ControlState.Remote;

    public void Start() => Move(ControlState.Local, ControlState.Stopped);

    public void Stop() => Move(ControlState.Stopped, Enum.GetValues<ControlState>());

    public void BeginRemote() => Move(ControlState.RemotePending, ControlState.Local);

    public void ConfirmRemote() => Move(ControlState.Remote, ControlState.RemotePending);

    public void BeginRecovery() => Move(ControlState.Recovering, ControlState.RemotePending, ControlState.Remote);

    public void CompleteRecovery() => Move(ControlState.Local, ControlState.Recovering);

    private void Move(ControlState next, params ControlState[] allowedFrom)
    {
        lock (sync)
        {
            if (!allowedFrom.Contains(state))
                throw new InvalidOperationException($"控制状态不能从 {state} 转为 {next}。");
            if (state == next) return;
            state = next;
        }
        StateChanged?.Invoke(next);
    }
}
