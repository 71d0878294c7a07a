/*
 * Decides whether moving from one settings object to another needs the session restarted. A
 * changed pairing code (compared ordinally) returns true at once. Otherwise both objects are
 * serialized to JSON, the peer, portal and listening fields are removed from each, and any
 * difference that remains means a restart.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalroLia.Core.Configuration;

namespace ZalroLia.Windows.Configuration
{
    internal static class DeviceConfigurationChangePolicy
    {
        internal static bool RequiresSessionRestart(AppSettings previous, AppSettings candidate)
        {
            ArgumentNullException.ThrowIfNull(previous);
            ArgumentNullException.ThrowIfNull(candidate);

            // The credential is transport binding, so a rotation must recycle the
            // authenticated session.
            if (!string.Equals(previous.PairingCode, candidate.PairingCode, StringComparison.Ordinal))
            {
                return true;
            }

            JsonObject previousFields = JsonSerializer.SerializeToNode(previous)!.AsObject();
            JsonObject candidateFields = JsonSerializer.SerializeToNode(candidate)!.AsObject();
            foreach (string field in new[]
            {
                nameof(AppSettings.Peers),
                nameof(AppSettings.Portals),
                nameof(AppSettings.PeerHost),
                nameof(AppSettings.RemoteEdge),
                nameof(AppSettings.ListenOnly),
            })
            {
                // Removing these names from both copies means an edit confined to them compares
                // equal and returns false.
                previousFields.Remove(field);
                candidateFields.Remove(field);
            }

            // Structural comparison of the remaining properties, e.g. changing only ListenOnly
            // leaves equal objects and yields false.
            return !JsonNode.DeepEquals(previousFields, candidateFields);
        }
    }
}
