using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.DataTransfer;
using ZalroLia.Core.FileTransfer;

namespace ZalroLia.Windows.FileTransfer;
internal sealed partial class FileTransferController
{
    // Evaluate-once selector for a reviewed drop destination.
    private string? TakeDropDestination(Guid peerId, Guid transferId, Guid licenseSession)
    {
        var key = (peerId, transferId);
        // The session record is consumed before the directory is checked, so a vanished folder
        // still spends the drop, and the offer falls back to the prompt.
        if (licenseSession == Guid.Empty || !pendingDropSessions.TryGetValue(key, out var expected) ||
            expected != licenseSession || !hub.IsPaidSessionActive(peerId, licenseSession) ||
            !pendingDropSessions.TryRemove(new KeyValuePair<(Guid PeerId, Guid TransferId), Guid>(key, expected))) { return null; }
        pendingDropKeys.TryRemove(key, out _);
        return pendingDropDestinations.TryTake(peerId, transferId, out var directory) && Directory.Exists(directory) ? directory : null;
    }

    // At most two incoming offers are admitted at a time; frames of one transfer share its flow.
    private IncomingFlow? RentIncoming(
        (Guid PeerId, Guid TransferId) key,
        Guid licenseSession)
    {
        // The coordinator controller is a singleton, but one peer/task key can arrive through
        // unrelated server/client callback paths. One lock makes add/rent and close/reopen atomic;
        // never hold it while awaiting the individual flow's I/O admission gate.
        lock (incomingAdmissionSync)
        {
            if (!incoming.TryGetValue(key, out var flow))
            {
                // The cap counts flows across all peers. A full table refuses new keys, while
                // frames for an admitted key still rent its flow.
                if (incoming.Count >= 2) { return null; }
                flow = new IncomingFlow(licenseSession);
                if (!incoming.TryAdd(key, flow))
                {
                    flow.Dispose();
                    return null;
                }
            }

            return flow.TryRent() ? flow : null;
        }
    }

    private void ReturnIncoming(
        (Guid PeerId, Guid TransferId) key,
        IncomingFlow flow,
        bool terminal)
    {
        // Closed and removed under the admission lock, so a frame never rents a closed flow that
        // is still in the table.
        lock (incomingAdmissionSync)
        {
            if (!flow.Return(terminal))
            {
                return;
            }
            // Removes only this instance, so a newer flow registered under the same key is never
            // disposed here.
            if (incoming.TryRemove(
                    new KeyValuePair<(Guid PeerId, Guid TransferId), IncomingFlow>(key, flow)))
            {
                flow.Dispose();
            }
        }
    }

}
