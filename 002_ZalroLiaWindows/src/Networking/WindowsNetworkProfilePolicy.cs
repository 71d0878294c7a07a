/*
 * Decides which network adapters local discovery may use, based on Windows network categories.
 * When public networks are allowed, every adapter whose id parses as a GUID is returned. Otherwise
 * the Network List Manager COM object is queried late-bound for connected networks, and adapters
 * are collected only from networks whose category is not 0, with 0 treated as public. The reason
 * string describes the outcome, and the listed COM or binding failures give a false result instead
 * of an exception.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace ZalroLia.Windows.Networking;

internal static class WindowsNetworkProfilePolicy
{
    private static readonly Guid NetworkListManagerClassId = new("DCB00C01-570F-4A9B-8D69-199FDBA5723B");

    internal static bool TryGetAllowedAdapterIds(bool allowPublicNetworks, out HashSet<Guid> adapterIds, out string reason)
    {
        adapterIds = [];
        if (allowPublicNetworks)
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
                if (Guid.TryParse(adapter.Id, out var id)) adapterIds.Add(id);
            // Fails only when no adapter id parsed as a GUID.
            reason = "已允许公共网络"; return adapterIds.Count != 0;
        }
        try
        {
            object manager = Activator.CreateInstance(Type.GetTypeFromCLSID(NetworkListManagerClassId, throwOnError: true))!;
            const int connectedConnections = 1; // NLM_ENUM_NETWORK_CONNECTED
            System.Collections.IEnumerable networks = ((dynamic)manager).GetNetworks(connectedConnections);
            bool hasPrivate = false, hasPublic = false;
            foreach (var network in networks)
            {
                int category = (int)((dynamic)network).GetCategory();
                if (category == 0) hasPublic = true;
                else
                {
                    hasPrivate = true;
                    System.Collections.IEnumerable connections = ((dynamic)network).GetNetworkConnections();
                    foreach (var connectionObject in connections)
                    {
                        // Adapter ids are read through the typed INetworkConnection declaration
                        // below, not through dynamic dispatch.
                        var connection = (INetworkConnection)(dynamic)connectionObject;
                        adapterIds.Add(connection.GetAdapterId());
                    }
                }
            }
            reason = hasPrivate ? hasPublic ? "已在专用/域网络启用发现（忽略其他公共网络）" : "仅专用/域网络"
                : hasPublic ? "仅检测到公共网络，已按安全默认值禁用局域网发现" : "无法确认活动网络类别";
            // Succeeds only when a private or domain network contributed at least one adapter.
            // Public-only or empty results return false with different reasons.
            return hasPrivate && adapterIds.Count != 0;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or TypeLoadException or ArgumentException)
        { reason = "无法确认网络类别，已安全禁用局域网发现"; return false; }
    }

    /// <summary>
    /// Declaration of the COM connection interface. Member order and DispIds must match the COM
    /// layout, and only GetAdapterId is called here.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("DCB00005-570F-4A9B-8D69-199FDBA5723B")]
    private interface INetworkConnection
    {
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.Interface)] object GetNetwork();
        [DispId(2)] bool IsConnectedToInternet { get; }
        [DispId(3)] bool IsConnected { get; }
        [DispId(4)] uint GetConnectivity();
        [DispId(5)] Guid GetConnectionId();
        [DispId(6)] Guid GetAdapterId();
        [DispId(7)] int GetDomainType();
    }
}
