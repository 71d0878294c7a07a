using ZalroLia.Core.Session;

namespace ZalroLia.Core.Tests;

public sealed class SessionTests
{
    [Fact]
    public void ControlGoesRemoteAndRecoversInOrderOnly()
    {
        var machine = new ControlStateMachine();
        var seen = new List<ControlState>();
        machine.StateChanged += seen.Add;
        machine.Start();
        // Confirming before BeginRemote is out of order and must throw rather than skip a state.
        Assert.Throws<InvalidOperationException>(machine.ConfirmRemote);
        machine.BeginRemote();
        machine.ConfirmRemote();
        Assert.True(machine.IsRemote);
        machine.BeginRecovery();
        machine.CompleteRecovery();
        Assert.Equal([ControlState.Local, ControlState.RemotePending, ControlState.Remote, ControlState.Recovering, ControlState.Local], seen);
        // Once back in Local, a second CompleteRecovery is out of order too.
        Assert.Throws<InvalidOperationException>(machine.CompleteRecovery);
    }
}
