/*
 * Tracks where each pinned peer can currently be reached and helps connect to it. Discovery
 * announcements add short-lived address hints, successful authentications record the confirmed
 * host name and address, and handshake failures mark port/address pairs as rejected so later
 * attempts try other candidates first. All per-peer state lives in one dictionary guarded by a
 * single lock. Each relevant change bumps a revision and completes a task, so a caller can read
 * GetRevision and then wait in WaitForChangeAsync until something new is learned or a delay
 * passes.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using ZalroLia.Core.Configuration;

namespace ZalroLia.Core.Networking;

public sealed partial class PeerEndpointResolver
{
    readonly object sync = new();
    /// <summary>
    /// State is keyed by remote device id and uppercased fingerprint. Two settings objects with the
    /// same identity therefore share hints, rejections and revision.
    /// </summary>
    readonly Dictionary<(Guid DeviceId, string Fingerprint), EndpointState> states = new();
    readonly TimeProvider time;
    readonly Func<string, CancellationToken, Task<IPAddress[]>> resolve;
    public PeerEndpointResolver() : this(TimeProvider.System, static (host,token) => Dns.GetHostAddressesAsync(host, token)) { }
    internal PeerEndpointResolver(TimeProvider time, Func<string,CancellationToken,Task<IPAddress[]>> resolve) { this.time=time; this.resolve=resolve; }
    public bool ObserveDiscoveredDevice(IEnumerable<PeerSettings> peers, DiscoveredZalroLiaDevice device)
    {
        // Only enabled peers pinned to this device id with a 64-character hex fingerprint accept
        // announcements. For any other device the method returns false and stores nothing.
        var peer=peers.FirstOrDefault(p=>p.Enabled && p.RemoteDeviceId==device.DeviceId && p.RemoteCertificateFingerprint?.Length==64 && p.RemoteCertificateFingerprint.All(Uri.IsHexDigit));
        if(peer is null || device.TimeToLive<=TimeSpan.Zero || !NetworkEndpointPolicy.IsSameSubnet(device.Address)) return false;
        // A repeated address is removed and re-added, so it moves to the end with a fresh expiry.
        // At most four hints are kept, and the oldest is dropped first. Expiry is capped at 300
        // seconds, so a 600-second TTL lasts 300. Waiters are woken only for an address not
        // already hinted.
        lock(sync) { var state=GetState(peer); RemoveExpired(state); var address=Normalize(device.Address); var changed=!state.Hints.Any(h=>h.Address.Equals(address)); state.Hints.RemoveAll(h=>h.Address.Equals(address)); if(state.Hints.Count==4)state.Hints.RemoveAt(0); state.Hints.Add(new(address,time.GetUtcNow()+TimeSpan.FromSeconds(Math.Min(device.TimeToLive.TotalSeconds,300)))); if(changed)SignalChanged(state); }
        return true;
    }
    public Task<IReadOnlyList<IPAddress>> GetCandidatesAsync(PeerSettings peer,CancellationToken token)=> GetCandidatesAsync(peer,false,token);
    internal async Task<TcpClient> ConnectAsync(PeerSettings peer,int port,int attempt,CancellationToken token)
    {
        // The uint cast keeps negative attempts in 0..3. Attempts 0, 1 and 2 pass true, attempt 3
        // passes false, and -1 becomes 3.
        var candidates=await GetCandidatesAsync(peer,(uint)attempt % 4 != 3,token).ConfigureAwait(false);
        lock(sync)
        {
            var s=GetState(peer);
            var rejected=candidates.Where(a=>s.Rejected.ContainsKey((port,a))).ToArray();
            var preferred=candidates.Where(a=>!s.Rejected.ContainsKey((port,a))).ToArray();
            // Non-rejected candidates go first, and the rejections of the skipped ones are cleared
            // so they compete again next time. If every candidate is rejected, only the one
            // rejected longest ago is tried and un-rejected.
            if(preferred.Length>0) { candidates=preferred; foreach(var a in rejected)s.Rejected.Remove((port,a)); }
            else if(rejected.Length>0) { var oldest=rejected.MinBy(a=>s.Rejected[(port,a)])!; candidates=[oldest]; s.Rejected.Remove((port,oldest)); }
        }
        return await BoundedEndpointConnector.ConnectAsync(candidates,attempt,(a,cancellation)=>NetworkEndpointPolicy.ConnectAsync(a.ToString(),port,peer.RestrictToLocalSubnet,cancellation),token).ConfigureAwait(false);
    }
    /// <summary>
    /// Each rejection stores a rising counter value. Once 16 pairs are held, a new pair evicts the
    /// lowest value, which is the oldest rejection.
    /// </summary>
    internal void RecordHandshakeFailure(PeerSettings peer,int port,IPAddress address) { lock(sync) { var s=GetState(peer); var candidate=(port,Normalize(address)); const int maximumRejectedEndpoints=16; if(!s.Rejected.ContainsKey(candidate)&&s.Rejected.Count>=maximumRejectedEndpoints) s.Rejected.Remove(s.Rejected.MinBy(pair=>pair.Value).Key); s.Rejected[candidate]=++s.RejectionRevision; } }
    internal long GetRevision(PeerSettings peer) { lock(sync) return GetState(peer).Revision; }
    internal void RequestRetry(PeerSettings peer) { lock(sync) SignalChanged(GetState(peer)); }
    public void ForgetPeer(PeerSettings peer) { ArgumentNullException.ThrowIfNull(peer); var key=GetKey(peer); lock(sync) if(states.Remove(key,out var state))SignalChanged(state); }
    public void ResetPeer(PeerSettings peer) { ArgumentNullException.ThrowIfNull(peer); lock(sync) { var state=GetState(peer); state.HostName=null; state.Address=null; state.Rejected.Clear(); state.RejectionRevision=0; state.Hints.Clear(); SignalChanged(state); } }
    internal async Task<bool> WaitForChangeAsync(PeerSettings peer,long revision,TimeSpan delay,CancellationToken token)
    {
        Task changed;
        // If the revision already moved since the caller read it, this returns at once without
        // waiting.
        lock(sync) { var state=GetState(peer); if(state.Revision!=revision) { token.ThrowIfCancellationRequested(); return true; } changed=state.Changed.Task; }
        // A change returns true and an elapsed delay returns false. Cancellation surfaces as
        // OperationCanceledException.
        try { await changed.WaitAsync(delay,token).ConfigureAwait(false); return true; } catch(TimeoutException) { return false; }
    }
    internal AuthenticatedPeerEndpoint RecordAuthenticated(PeerSettings peer,Guid deviceId,string fingerprint,string? hostName,IPAddress address)
    {
        // Authentication may only confirm the identity already pinned in settings, never replace
        // it. The fingerprint is compared case-insensitively.
        if(!peer.Enabled||fingerprint.Length!=64||!fingerprint.All(Uri.IsHexDigit)||peer.RemoteDeviceId!=deviceId||!string.Equals(peer.RemoteCertificateFingerprint,fingerprint,StringComparison.OrdinalIgnoreCase)||(peer.RestrictToLocalSubnet&&!NetworkEndpointPolicy.IsSameSubnet(address))) throw new System.Security.Authentication.AuthenticationException("地址缓存不能改变已固定设备身份。");
        var host=PeerHostName.Normalize(hostName);
        if(hostName is not null && host is null) throw new System.Security.Authentication.AuthenticationException("认证机器名无效。");
        // A null host name keeps the previously recorded one, while the address is always
        // overwritten.
        lock(sync) { var state=GetState(peer); var changed=!Equals(state.Address,Normalize(address))||host is not null&&state.HostName!=host; if(host is not null)state.HostName=host; state.Address=Normalize(address); state.PeerId=peer.Id; state.Port=peer.Port; if(changed)SignalChanged(state); return new(peer.Id,deviceId,fingerprint,state.HostName,state.Address,state.Port); }
    }
    EndpointState GetState(PeerSettings peer){var key=GetKey(peer);if(!states.TryGetValue(key,out var s))states[key]=s=new();return s;}
    static (Guid DeviceId,string Fingerprint) GetKey(PeerSettings peer)=>(peer.RemoteDeviceId ?? peer.Id,peer.RemoteCertificateFingerprint?.ToUpperInvariant()??string.Empty);
    void RemoveExpired(EndpointState s){s.Hints.RemoveAll(h=>h.ExpiresUtc<=time.GetUtcNow());}
    /// <summary>
    /// The replacement task is installed before the old one completes. Because continuations run
    /// asynchronously, woken waiters do not run inside the caller's lock.
    /// </summary>
    static void SignalChanged(EndpointState state) { state.Revision++; var previous=state.Changed; state.Changed=new(TaskCreationOptions.RunContinuationsAsynchronously); previous.TrySetResult(); }
    static IPAddress? Parse(string value)=>IPAddress.TryParse(value,out var a)?Normalize(a):null;
    static IPAddress Normalize(IPAddress address)=>address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
    sealed class EndpointState {
        internal string? HostName; internal IPAddress? Address;
        internal Guid PeerId; internal int Port;
        internal long Revision,RejectionRevision;
        internal TaskCompletionSource Changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal Dictionary<(int Port,IPAddress Address),long> Rejected { get; } = new();
        internal List<Hint> Hints { get; } = new();
    }
    sealed record Hint(IPAddress Address,DateTimeOffset ExpiresUtc);
}
public static class PeerHostName
{
    public static string? Normalize(string? value)
    {
        // Rejects empty, whitespace-only and control-character input before trimming.
        if (string.IsNullOrWhiteSpace(value) || value.Any(char.IsControl)) return null;
        var host = value.Trim().TrimEnd('.');
        // IP literals are refused, so only names are accepted.
        if (host.Length > 253 || IPAddress.TryParse(host, out _) || host.Any(char.IsControl)) return null;
        // IdnMapping turns non-ASCII labels into their ASCII form and throws ArgumentException on
        // invalid input.
        try { host = new IdnMapping().GetAscii(host); } catch (ArgumentException) { return null; }
        if (host.Length is < 1 or > 253) return null;
        foreach (var label in host.Split('.'))
        {
            // Each label must be 1 to 63 characters of ASCII letters, digits, '-' or '_', and must
            // not start or end with '-'. For example, "-node.lan" yields null.
            if (label.Length is < 1 or > 63 || label[0] == '-' || label[^1] == '-' || label.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_')) return null;
        }
        return host;
    }
}
