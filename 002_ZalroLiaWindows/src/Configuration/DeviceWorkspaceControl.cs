/*
 * Keeps a working copy of the remote peers and their edge portals, lets the user edit it, and
 * sends it back through an auto-save handshake. Each user edit calls MarkDirty, which bumps
 * editVersion. Text edits wait on a 400 ms debounce timer, while checkbox, slot, removal and
 * revocation changes flush at once. FlushAutoApply validates every draft and checks the result
 * with TopologyGraph. If the result differs from sourceSettings, it publishes the lists through
 * AutoApplyPeers and AutoApplyPortals and raises ApplyRequested. The host answers with
 * CompleteApply or FailApply, which compare the version captured at request time to detect newer
 * edits and then settle or roll back revocations.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.Networking;
using ZalroLia.Windows.Networking;

namespace ZalroLia.Windows.Configuration;

public partial class DeviceWorkspaceControl : UserControl
{
    /// <summary>
    /// Draft entries bound to DeviceList. Each entry wraps cloned PeerSettings and PortalSettings,
    /// so edits do not touch sourceSettings until an apply completes.
    /// </summary>
    readonly ObservableCollection<DeviceEditorItem> items = [];
    /// <summary>
    /// Revoked entries taken out of the list, each with the index it held at revocation. They stay
    /// here until CompleteApply drops them or FailApply reinserts them at that index.
    /// </summary>
    readonly List<(DeviceEditorItem Item, int Index)> revokedItems = [];
    /// <summary>
    /// Snapshot of RevokedIdentityPeerIds taken when an apply is requested. CompleteApply and
    /// FailApply settle only these ids, so a revocation made after the request stays pending.
    /// </summary>
    readonly HashSet<Guid> inFlightRevokedIds = [];
    /// <summary>
    /// Last validated lists. They are assigned just before ApplyRequested is raised, and the
    /// handler reads them through AutoApplyPeers and AutoApplyPortals.
    /// </summary>
    IReadOnlyList<PeerSettings> autoApplyPeers = [];
    IReadOnlyList<PortalSettings> autoApplyPortals = [];
    internal HashSet<Guid> RevokedIdentityPeerIds { get; } = [];
    /// <summary>
    /// Baseline the drafts are compared against, and the source of committed copies for invalid
    /// drafts. CompleteApply, RestoreSettings and UpdateSettingsSnapshot replace it.
    /// </summary>
    AppSettings sourceSettings;
    /// <summary>
    /// While true, CaptureDraft, MarkDirty and the editor change handlers return early, so values
    /// the code writes into controls are not read back as user edits.
    /// </summary>
    bool loading;
    /// <summary>
    /// Set by MarkDirty and FailApply. Cleared when a flush finds nothing changed and no invalid
    /// draft, or when CompleteApply finds neither newer edits nor an invalid draft.
    /// </summary>
    bool hasPendingChanges;
    readonly DispatcherTimer autoApplyTimer;
    internal event EventHandler? ApplyRequested;
    internal event Action<Guid, PeerPermissions>? PermissionsChanged;
    internal event Action<Guid?>? LockRequested;
    internal event Action<DiscoveredZalroLiaDevice>? PairingRequested;
    internal bool HasPendingChanges => hasPendingChanges;
    internal Func<Guid, bool>? CanLockPeer { get; set; }
    internal Func<Guid, bool>? IsPeerConnected { get; set; }
    /// <summary>
    /// Counts edits; inFlightVersion holds its value at the moment an apply was requested. Example:
    /// the request goes out at 7 and two more edits make it 9, so CompleteApply sees 9 != 7 and
    /// schedules another save.
    /// </summary>
    long editVersion;
    long inFlightVersion;
    /// <summary>
    /// Blocks further flushes between ApplyRequested and the matching CompleteApply or FailApply.
    /// </summary>
    bool applyInFlight;

    /// <summary>
    /// Builds the list with loading set, so handlers fired by InitializeComponent and by the first
    /// selection neither capture drafts nor mark the workspace dirty. A peer that no portal targets
    /// gets a default Right-to-Left portal.
    /// </summary>
    internal DeviceWorkspaceControl(AppSettings settings)
    {
        sourceSettings = settings;
        // Debounce timer: ScheduleAutoApply restarts it on each text edit, so the flush runs once
        // 400 ms pass with no edit. The Unloaded handler stops it so no flush fires after unload.
        autoApplyTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(400) };
        autoApplyTimer.Tick += (_, _) => FlushAutoApply();
        Unloaded += (_, _) => autoApplyTimer.Stop();
        loading = true;
        try
        {
            InitializeComponent();
            InitializeLayoutDrag();
            foreach (var peer in settings.Peers)
            {
                var portal = settings.Portals.FirstOrDefault(candidate => candidate.TargetPeerId == peer.Id) ?? CreateDefaultPortal(peer.Id);
                items.Add(new DeviceEditorItem(Clone(peer), Clone(portal)));
            }
            // Settings can hold several portals on one edge, so each item is given its own slot
            // before the first draw.
            NormalizeTopologySlots();
            DeviceList.ItemsSource = items;
            DeviceList.SelectedIndex = items.Count == 0 ? -1 : 0;
            UpdateEditorState();
            RefreshTopology();
        }
        finally { loading = false; }
    }

    /// <summary>
    /// These are new lists, but they hold the live draft objects, not clones.
    /// </summary>
    internal IReadOnlyList<PeerSettings> Peers => [.. items.Select(item => item.Peer)];
    internal IReadOnlyList<PortalSettings> Portals => [.. items.Select(item => item.Portal)];

    void Control_Loaded(object sender, RoutedEventArgs e)
    {
        // With this command-line switch, three devices are added through the normal Add path. Then
        // the first item gets a long name and the second a scoped IPv6 host, and the slots are
        // redrawn. The first item may be a device that already existed.
        if (Environment.GetCommandLineArgs().Contains("--capture-device-manager", StringComparer.OrdinalIgnoreCase))
        {
            for (var index = 0; index < 3; index++) AddButton_Click(this, new RoutedEventArgs());
            items[0].DisplayName = "研发工作站—超长名称与省略显示验证";
            items[0].Peer.DisplayName = items[0].DisplayName;
            items[1].Peer.Host = "fe80::1234:5678:90ab:cdef%12";
            RefreshTopology();
        }
    }

    void AddButton_Click(object sender, RoutedEventArgs e)
    {
        // Stores the editor contents into the current item before selection moves to the new one.
        CaptureSelectedDraft();
        // Names use count + 1, so with two devices the new one is numbered 3. After removals a
        // name can repeat.
        var peer = new PeerSettings { DisplayName = $"电脑 {items.Count + 1}" };
        var item = new DeviceEditorItem(peer, CreateDefaultPortal(peer.Id));
        items.Add(item);
        DeviceList.SelectedItem = item;
        // AssignFirstFreeSlot goes through AssignSlot when a slot is free, which also flushes.
        // With all four edges taken, the item is left unassigned.
        AssignFirstFreeSlot(item);
        MarkDirty();
    }

    void RemoveButton_Click(object sender, RoutedEventArgs e)
    {
        if (DeviceList.SelectedItem is not DeviceEditorItem item) return;
        // The default button is No; any answer other than Yes leaves the list untouched.
        if (MessageBox.Show(Window.GetWindow(this), $"确定移除“{item.DisplayName}”及其固定身份吗？", "移除设备", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        var selectedIndex = DeviceList.SelectedIndex;
        items.Remove(item);
        // Selection keeps its position, clamped. Removing index 2 of three items leaves two and
        // selects index 1; an empty list selects nothing.
        DeviceList.SelectedIndex = items.Count == 0 ? -1 : Math.Min(selectedIndex, items.Count - 1);
        UpdateEditorState();
        RefreshTopology();
        MarkDirty();
        // Unlike RevokeIdentity, removal does not record the peer id in RevokedIdentityPeerIds.
        FlushAutoApply();
    }

    /// <summary>
    /// Async void handler, so every exception from the scan is caught here. The button stays
    /// disabled during the scan and is restored in finally.
    /// </summary>
    async void ScanDevicesButton_Click(object sender, RoutedEventArgs e)
    {
        ScanDevicesButton.IsEnabled = false;
        ScanDevicesButton.Content = "正在扫描…";
        try
        {
            // Only the device id and the two discovery flags are passed, and the scan waits 2
            // seconds.
            var devices = await ZalroLiaDiscoveryService.ScanAsync(new AppSettings
            {
                DeviceId = sourceSettings.DeviceId,
                EnableLocalDiscovery = sourceSettings.EnableLocalDiscovery,
                AllowPublicNetworks = sourceSettings.AllowPublicNetworks
            }, TimeSpan.FromSeconds(2));
            DiscoveredDevicesBox.ItemsSource = devices.Select(device => new DiscoveredDeviceOption(device)).ToArray();
            if (devices.Count == 0)
                MessageBox.Show(Window.GetWindow(this), "未发现其他 ZalroLia 设备；可继续手工填写 IP 或主机名。", "局域网扫描", MessageBoxButton.OK, MessageBoxImage.Information);
            else DiscoveredDevicesBox.IsDropDownOpen = true;
        }
        catch (Exception exception)
        {
            MessageBox.Show(Window.GetWindow(this), exception.Message, "局域网扫描失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            ScanDevicesButton.IsEnabled = true;
            ScanDevicesButton.Content = "扫描局域网";
        }
    }

    void DiscoveredDevicesBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DiscoveredDevicesBox.SelectedItem is not DiscoveredDeviceOption option)
        {
            RequestPairingButton.IsEnabled = false;
            return;
        }
        WorkspaceStatusText.Text = "已选择发现的电脑，可请求配对";
        // Pairing is offered only when the discovered device reports a nonzero pairing port.
        RequestPairingButton.IsEnabled = option.Device.PairingPort != 0;
    }

    void RequestPairingButton_Click(object sender, RoutedEventArgs e)
    {
        // Pairing itself is left to the PairingRequested handler.
        if (DiscoveredDevicesBox.SelectedItem is DiscoveredDeviceOption option) PairingRequested?.Invoke(option.Device);
    }

    void ClearIdentityButton_Click(object sender, RoutedEventArgs e)
    {
        if (DeviceList.SelectedItem is not DeviceEditorItem item) return;
        if (MessageBox.Show(
            Window.GetWindow(this),
            "撤销后会立即断开该电脑，并从键鼠切换位置中移除；重新使用时需要再次添加并配对。是否继续？",
            "撤销设备身份",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No) != MessageBoxResult.Yes) return;
        RevokeIdentity(item);
    }

    /// <summary>
    /// Same revocation as the button but with no confirmation. Returns false when nothing is
    /// selected.
    /// </summary>
    internal bool RevokeSelectedIdentity()
    {
        if (DeviceList.SelectedItem is not DeviceEditorItem item) return false;
        RevokeIdentity(item);
        return true;
    }

    /// <summary>
    /// The id is recorded before the list lookup, so it counts as revoked even when the item is no
    /// longer listed. The item and its index go to revokedItems so FailApply can put it back.
    /// </summary>
    void RevokeIdentity(DeviceEditorItem item)
    {
        RevokedIdentityPeerIds.Add(item.Peer.Id);
        var index = items.IndexOf(item);
        if (index < 0) return;
        revokedItems.Add((item, index));
        items.RemoveAt(index);
        DeviceList.SelectedIndex = items.Count == 0 ? -1 : Math.Min(index, items.Count - 1);
        UpdateEditorState();
        RefreshTopology();
        MarkDirty();
        FlushAutoApply();
    }

    void DeviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // RemovedItems holds the item being left. Its draft is captured before LoadSelected
        // overwrites the editor controls with the new item's values.
        if (e.RemovedItems.Count > 0 && e.RemovedItems[0] is DeviceEditorItem previous) CaptureDraft(previous);
        LoadSelected();
        RefreshTopology();
    }

    void EditorChanged(object sender, RoutedEventArgs e)
    {
        if (loading || DeviceList.SelectedItem is not DeviceEditorItem item) return;
        item.Peer.Enabled = EnabledCheck.IsChecked == true;
        item.Peer.RestrictToLocalSubnet = RestrictSubnetCheck.IsChecked == true;
        CaptureDraft(item);
        // Blocks ApplyPeerMetadata from overwriting this item's name and host until CompleteApply
        // finds the committed values equal to the draft.
        if (sender is TextBox) item.HasTextDraft = true;
        DeviceList.Items.Refresh();
        RefreshTopology();
        MarkDirty();
        // Checkbox changes are flushed now; text changes wait out the debounce.
        if (sender is CheckBox) FlushAutoApply();
        else ScheduleAutoApply();
    }

    /// <summary>
    /// Stop then Start restarts the full interval even when the timer is already running.
    /// </summary>
    void ScheduleAutoApply()
    {
        autoApplyTimer.Stop();
        autoApplyTimer.Start();
    }

    /// <summary>
    /// Returns early while loading, while an apply is in flight, or when nothing is pending. When
    /// automatic apply is off, it only shows a status. Otherwise it builds the outgoing lists in
    /// item order.
    /// </summary>
    internal void FlushAutoApply()
    {
        autoApplyTimer.Stop();
        if (!AutomaticApplyEnabled)
        {
            WorkspaceStatusText.Text = "配置不可信，未自动保存；请先修复或显式确认配置。";
            return;
        }
        if (loading || applyInFlight || !hasPendingChanges) return;
        CaptureSelectedDraft();
        var peers = new List<PeerSettings>();
        var portals = new List<PortalSettings>();
        string? invalidReason = null;
        foreach (var item in items)
        {
            try
            {
                ValidateItem(item);
                // A portal goes out enabled only when its peer is enabled and the item holds a
                // slot. Unassigned items always send a disabled portal.
                item.Portal.Enabled = item.Peer.Enabled && item.HasTopologySlot;
                peers.Add(Clone(item.Peer));
                portals.Add(Clone(item.Portal));
            }
            catch (InvalidOperationException exception)
            {
                // Only the first validation message is kept for the status line. The failing peer
                // is sent in its committed form, or skipped if it was never committed.
                invalidReason ??= exception.Message;
                // 半输入的配对不能幽灵性兼作任意地址的 owner；有效草稿仍可继续自动保存。
                var committedPeer = sourceSettings.Peers.FirstOrDefault(peer => peer.Id == item.Peer.Id);
                if (committedPeer is null) continue;
                peers.Add(Clone(committedPeer));
                var committedPortal = sourceSettings.Portals.FirstOrDefault(portal => portal.TargetPeerId == item.Peer.Id);
                if (committedPortal is not null) portals.Add(Clone(committedPortal));
            }
        }
        // The graph is built only as a check. Its exceptions stop the flush and leave
        // hasPendingChanges set.
        try { _ = new TopologyGraph(peers, portals); }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            WorkspaceStatusText.Text = $"待补全：{exception.Message}";
            return;
        }
        // Serialized forms are compared, so any field change counts, and so does a change in peer
        // order.
        var peersChanged = JsonSerializer.Serialize(peers) != JsonSerializer.Serialize(sourceSettings.Peers);
        var portalsChanged = JsonSerializer.Serialize(portals) != JsonSerializer.Serialize(sourceSettings.Portals);
        if (!peersChanged && !portalsChanged)
        {
            // Nothing to send. The workspace stays pending only when some draft is invalid, so the
            // message keeps showing until it is fixed.
            hasPendingChanges = invalidReason is not null;
            WorkspaceStatusText.Text = invalidReason is null ? "配置已自动保存" : $"待补全：{invalidReason}";
            return;
        }
        autoApplyPeers = peers;
        autoApplyPortals = portals;
        // With no subscriber the lists are stored but no apply is marked in flight.
        if (ApplyRequested is null) return;
        // Version, flag and revocation snapshot are set before the event is raised, so a handler
        // that completes within the call already sees them.
        inFlightVersion = editVersion;
        applyInFlight = true;
        inFlightRevokedIds.Clear();
        inFlightRevokedIds.UnionWith(RevokedIdentityPeerIds);
        WorkspaceStatusText.Text = "正在自动保存…";
        ApplyRequested(this, EventArgs.Empty);
    }

    /// <summary>
    /// With no selection, only the panel and button enabled state is updated.
    /// </summary>
    void LoadSelected()
    {
        if (DeviceList.SelectedItem is not DeviceEditorItem item) { UpdateEditorState(); return; }
        ApplyPortToEditor(item);
        ApplyMetadataToEditor(item);
        ApplyTopologyToEditor(item);
        ApplyPermissionsToEditor(item);
        ApplyIdentityToEditor(item);
        UpdateEditorState();
    }

    void LoadSelectedMetadata()
    {
        if (DeviceList.SelectedItem is DeviceEditorItem item) ApplyMetadataToEditor(item);
    }

    void LoadSelectedTopology()
    {
        if (DeviceList.SelectedItem is DeviceEditorItem item) ApplyTopologyToEditor(item);
    }

    void LoadSelectedIdentity()
    {
        if (DeviceList.SelectedItem is DeviceEditorItem item) ApplyIdentityToEditor(item);
    }

    /// <summary>
    /// Saves and restores the previous loading value, so nested use leaves it as it was found.
    /// ApplyPeerPermissions wraps ApplyPermissionsToEditor, which wraps again.
    /// </summary>
    void WithEditorEventsSuppressed(Action update)
    {
        var previousLoading = loading;
        loading = true;
        try { update(); }
        finally { loading = previousLoading; }
    }

    void ApplyPortToEditor(DeviceEditorItem item)
    {
        // Shows DraftPort rather than Peer.Port, so unvalidated port text survives switching
        // items.
        WithEditorEventsSuppressed(() => InputPortBox.Text = item.DraftPort);
    }

    void ApplyMetadataToEditor(DeviceEditorItem item)
    {
        WithEditorEventsSuppressed(() =>
        {
            DisplayNameBox.Text = item.Peer.DisplayName;
            HostBox.Text = item.Peer.Host;
        });
    }

    void ApplyTopologyToEditor(DeviceEditorItem item)
    {
        WithEditorEventsSuppressed(() =>
        {
            SelectCombo(LocalEdgeBox, item.Portal.LocalEdge);
            SelectCombo(TargetEdgeBox, item.Portal.TargetEdge);
        });
    }

    void ApplyPermissionsToEditor(DeviceEditorItem item)
    {
        WithEditorEventsSuppressed(() =>
        {
            var peer = item.Peer;
            SendInputCheck.IsChecked = peer.Permissions.HasFlag(PeerPermissions.ControlRemote);
            ReceiveInputCheck.IsChecked = peer.Permissions.HasFlag(PeerPermissions.ReceiveControl);
            // Each clipboard box covers the text and image flags together. Either flag checks the
            // box, and BuildPermissions sets both when checked. Example: a peer with only
            // SendClipboardText shows as checked and holds both send flags after any permission
            // box changes.
            SendClipboardCheck.IsChecked = peer.Permissions.HasFlag(PeerPermissions.SendClipboardText) || peer.Permissions.HasFlag(PeerPermissions.SendClipboardImage);
            ReceiveClipboardCheck.IsChecked = peer.Permissions.HasFlag(PeerPermissions.ReceiveClipboardText) || peer.Permissions.HasFlag(PeerPermissions.ReceiveClipboardImage);
            SendFilesCheck.IsChecked = peer.Permissions.HasFlag(PeerPermissions.FileSend);
            ReceiveFilesCheck.IsChecked = peer.Permissions.HasFlag(PeerPermissions.FileReceive);
            RemoteLockCheck.IsChecked = peer.Permissions.HasFlag(PeerPermissions.LockRemote);
            EnabledCheck.IsChecked = peer.Enabled;
            RestrictSubnetCheck.IsChecked = peer.RestrictToLocalSubnet;
        });
    }

    void ApplyIdentityToEditor(DeviceEditorItem item)
    {
        WithEditorEventsSuppressed(() =>
        {
            IdentityText.Text = item.Peer.RemoteDeviceId is { } id
                ? $"已固定设备身份：{id} · 证书 {FormatFingerprint(item.Peer.RemoteCertificateFingerprint)}"
                : "尚未固定设备身份；首次成功配对后自动固定。";
            ClearIdentityButton.IsEnabled = true;
        });
    }

    void CaptureSelectedDraft()
    {
        if (DeviceList.SelectedItem is DeviceEditorItem item) CaptureDraft(item);
    }

    /// <summary>
    /// Trims name and host. An empty name shows in the list as the unnamed fallback but stays empty
    /// in Peer, where ValidateItem rejects it. The port is kept as raw text.
    /// </summary>
    void CaptureDraft(DeviceEditorItem item)
    {
        if (loading) return;
        item.Peer.DisplayName = DisplayNameBox.Text.Trim();
        item.DisplayName = string.IsNullOrWhiteSpace(item.Peer.DisplayName) ? "未命名电脑" : item.Peer.DisplayName;
        item.Peer.Host = HostBox.Text.Trim();
        item.DraftPort = InputPortBox.Text;
        item.Peer.Enabled = EnabledCheck.IsChecked == true;
        item.Peer.RestrictToLocalSubnet = RestrictSubnetCheck.IsChecked == true;
    }

    /// <summary>
    /// Throws InvalidOperationException carrying a user-facing message at the first rule that
    /// fails. When the port passes, it is also written into Peer.Port.
    /// </summary>
    void ValidateItem(DeviceEditorItem item)
    {
        // Checked on the trimmed name: 1 to 64 characters.
        if (item.Peer.DisplayName.Length is < 1 or > 64) throw new InvalidOperationException("设备名称长度必须为 1–64 个字符。");
        if (string.IsNullOrWhiteSpace(item.Peer.Host)) throw new InvalidOperationException($"请填写“{item.DisplayName}”的局域网地址。");
        // The host passes if it parses as an IP address or Uri.CheckHostName classifies it as a
        // DNS name.
        if (!IPAddress.TryParse(item.Peer.Host, out _) && Uri.CheckHostName(item.Peer.Host) != UriHostNameType.Dns)
            throw new InvalidOperationException("请输入有效的 IP 地址或主机名。");
        if (!int.TryParse(item.DraftPort, out var port) || port is < 1 or > 65535)
            throw new InvalidOperationException("输入端口必须为 1–65535。");
        // DataPort keeps the committed value only when the new port equals the committed port;
        // otherwise it is derived. Example: committed port 24800, user types 24801, so it is
        // derived; typing 24800 again restores the committed DataPort.
        if (item.Peer.Port != port)
        {
            item.Peer.Port = port;
            var committedPeer = sourceSettings.Peers.FirstOrDefault(peer => peer.Id == item.Peer.Id);
            item.Peer.DataPort = committedPeer?.Port == port ? committedPeer.DataPort : SettingsNormalizer.DeriveDataPort(port);
        }
    }

    /// <summary>
    /// Permission edits are neither marked dirty nor auto-applied. The new flag set is reported
    /// through PermissionsChanged, and an unchanged set raises nothing.
    /// </summary>
    void PermissionsCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (loading || DeviceList.SelectedItem is not DeviceEditorItem item) return;
        var permissions = BuildPermissions();
        if (item.Peer.Permissions == permissions) return;
        item.Peer.Permissions = permissions;
        PermissionsChanged?.Invoke(item.Peer.Id, permissions);
    }

    /// <summary>
    /// Writing into the committed peer as well keeps FlushAutoApply's serialized comparison from
    /// counting the permission change as an unsaved edit. The message is shown only when no other
    /// edits are pending.
    /// </summary>
    internal void ApplyPeerPermissions(Guid peerId, PeerPermissions permissions, string? message = null)
    {
        var item = items.FirstOrDefault(candidate => candidate.Peer.Id == peerId);
        if (item is null) return;
        item.Peer.Permissions = permissions;
        var committedPeer = sourceSettings.Peers.FirstOrDefault(peer => peer.Id == peerId);
        if (committedPeer is not null) committedPeer.Permissions = permissions;
        if (DeviceList.SelectedItem == item) WithEditorEventsSuppressed(() => ApplyPermissionsToEditor(item));
        if (!hasPendingChanges && message is not null) WorkspaceStatusText.Text = message;
    }

    /// <summary>
    /// True once movement reaches the system drag distance on either axis.
    /// </summary>
    internal static bool ExceedsDragThreshold(Point start, Point current)
        => Math.Abs(current.X - start.X) >= SystemParameters.MinimumHorizontalDragDistance
            || Math.Abs(current.Y - start.Y) >= SystemParameters.MinimumVerticalDragDistance;

    void UnassignedList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Moving the main list selection reloads the editor through DeviceList_SelectionChanged.
        if (UnassignedList.SelectedItem is DeviceEditorItem item) DeviceList.SelectedItem = item;
    }

    /// <summary>
    /// An occupied slot just selects its device. An empty slot creates a device already placed on
    /// that edge, facing the opposite edge, and focuses the host box. It is not marked dirty here,
    /// so it is first saved after an editor change calls MarkDirty.
    /// </summary>
    void TopologySlot_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag } || !Enum.TryParse(tag, out EdgeSide edge)) return;
        var item = items.FirstOrDefault(candidate => candidate.HasTopologySlot && candidate.Portal.LocalEdge == edge);
        if (item is not null) { DeviceList.SelectedItem = item; return; }
        CaptureSelectedDraft();
        var peer = new PeerSettings { DisplayName = $"电脑 {items.Count + 1}" };
        var portal = CreateDefaultPortal(Guid.Empty);
        portal.TargetPeerId = peer.Id;
        portal.LocalEdge = edge;
        portal.TargetEdge = edge.Opposite();
        item = new DeviceEditorItem(peer, portal);
        items.Add(item);
        DeviceList.SelectedItem = item;
        RefreshTopology();
        HostBox.Focus();
    }

    void TopologySlot_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not Button { Tag: string tag } || !Enum.TryParse(tag, out EdgeSide edge)) return;
        var occupant = items.FirstOrDefault(item => item.HasTopologySlot && item.Portal.LocalEdge == edge);
        if (occupant is null) return;
        // With no CanLockPeer callback, the lock item is disabled.
        var canLock = CanLockPeer?.Invoke(occupant.Peer.Id) == true;
        var lockItem = new MenuItem
        {
            Header = $"锁定 {occupant.DisplayName}",
            IsEnabled = canLock,
            ToolTip = canLock ? null : "目标电脑未连接或对方未授权远程锁定"
        };
        lockItem.Click += (_, _) => LockRequested?.Invoke(occupant.Peer.Id);
        OpenContextMenu(sender as FrameworkElement ?? this, lockItem);
        e.Handled = true;
    }

    void LocalComputerSlot_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var lockAll = new MenuItem { Header = "锁定全部电脑" };
        // A null id asks to lock every computer.
        lockAll.Click += (_, _) => LockRequested?.Invoke(null);
        OpenContextMenu(sender as FrameworkElement ?? this, lockAll);
        e.Handled = true;
    }

    static void OpenContextMenu(FrameworkElement target, MenuItem item)
    {
        var menu = new ContextMenu { PlacementTarget = target };
        menu.Items.Add(item);
        menu.IsOpen = true;
    }

    void TopologySlot_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only Ctrl+Enter with no other modifier moves the selected device onto the focused slot.
        if (e.Key != System.Windows.Input.Key.Enter || System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.Control) return;
        if (sender is not Button { Tag: string tag } || !Enum.TryParse(tag, out EdgeSide edge) || DeviceList.SelectedItem is not DeviceEditorItem selected) return;
        AssignSlot(selected, edge);
        e.Handled = true;
    }

    /// <summary>
    /// With all four edges held by other items, the item stays unassigned and its portal disabled.
    /// </summary>
    void AssignFirstFreeSlot(DeviceEditorItem item)
    {
        // 添加设备的可发现路径是四向空插槽；在固定卡片容量耗尽前不再静默退回非空状态。
        foreach (var edge in new[] { EdgeSide.Right, EdgeSide.Left, EdgeSide.Top, EdgeSide.Bottom })
        {
            if (items.Any(candidate => candidate != item && candidate.HasTopologySlot && candidate.Portal.LocalEdge == edge)) continue;
            AssignSlot(item, edge);
            return;
        }
        item.HasTopologySlot = false;
        item.Portal.Enabled = false;
        RefreshTopology();
    }

    /// <summary>
    /// If the item already had a slot, the occupant swaps into the item's old edge. If the item was
    /// unassigned, the occupant loses its slot and its portal is disabled. Example: A on Right
    /// dropped on Left held by B leaves A on Left and B on Right.
    /// </summary>
    void AssignSlot(DeviceEditorItem item, EdgeSide edge)
    {
        CaptureSelectedDraft();
        var occupied = items.FirstOrDefault(candidate => candidate != item && candidate.HasTopologySlot && candidate.Portal.LocalEdge == edge);
        // Read before the item's edge is overwritten below; this is the edge the occupant moves
        // to.
        var droppedFromEdge = item.Portal.LocalEdge;
        if (occupied is not null)
        {
            if (item.HasTopologySlot)
            {
                occupied.Portal.LocalEdge = droppedFromEdge;
                occupied.Portal.TargetEdge = droppedFromEdge.Opposite();
            }
            else
            {
                occupied.HasTopologySlot = false;
                occupied.Portal.Enabled = false;
            }
        }
        item.Portal.LocalEdge = edge;
        item.Portal.TargetEdge = edge.Opposite();
        item.HasTopologySlot = true;
        item.Portal.Enabled = item.Peer.Enabled;
        // Both items are flagged so ApplyRemoteTopology leaves them alone until CompleteApply
        // finds the committed portal equal to the draft.
        item.HasLayoutDraft = true;
        if (occupied is not null) occupied.HasLayoutDraft = true;
        DeviceList.SelectedItem = item;
        SelectCombo(LocalEdgeBox, edge);
        SelectCombo(TargetEdgeBox, edge.Opposite());
        RefreshTopology();
        MarkDirty();
        FlushAutoApply();
    }

    /// <summary>
    /// Returns until the control is initialized. Otherwise it redraws all four slots and rebuilds
    /// the unassigned list on every call.
    /// </summary>
    void RefreshTopology()
    {
        if (!IsInitialized) return;
        SetSlot(TopSlotButton, EdgeSide.Top, "上方");
        SetSlot(BottomSlotButton, EdgeSide.Bottom, "下方");
        SetSlot(LeftSlotButton, EdgeSide.Left, "左侧");
        SetSlot(RightSlotButton, EdgeSide.Right, "右侧");
        var unassigned = items.Where(item => !item.HasTopologySlot).ToArray();
        var unassignedCount = unassigned.Length;
        UnassignedList.ItemsSource = unassigned;
        UnassignedPanel.Visibility = unassignedCount == 0 ? Visibility.Collapsed : Visibility.Visible;
        TopologyStatusText.Text = unassignedCount == 0
            ? "卡片显示地址、身份与连接状态；拖拽可移动或交换相对位置。"
            : $"另有 {unassignedCount} 台电脑未分配边缘，仍可使用直接切换热键访问。";
    }

    internal void RefreshConnectionStates()
    {
        // Disabled peers show as offline whatever the callback says; without a callback, every
        // item is offline.
        foreach (var item in items) item.IsConnected = item.Peer.Enabled && (IsPeerConnected?.Invoke(item.Peer.Id) ?? false);
        DeviceList.Items.Refresh();
        RefreshTopology();
    }

    /// <summary>
    /// The first item on an edge keeps it with its portal's Enabled untouched. Each later item
    /// takes the first free edge in the order Right, Left, Top, Bottom. Example: three portals on
    /// Right end up on Right, Left and Top; a fifth device finds none and is unassigned with a
    /// disabled portal.
    /// </summary>
    void NormalizeTopologySlots()
    {
        var occupied = new HashSet<EdgeSide>();
        foreach (var item in items)
        {
            if (occupied.Add(item.Portal.LocalEdge)) { item.HasTopologySlot = true; continue; }
            var available = new EdgeSide?[] { EdgeSide.Right, EdgeSide.Left, EdgeSide.Top, EdgeSide.Bottom }
                .FirstOrDefault(edge => edge is { } value && !occupied.Contains(value));
            if (available is { } edge)
            {
                item.Portal.LocalEdge = edge;
                item.Portal.TargetEdge = edge.Opposite();
                item.Portal.Enabled = item.Peer.Enabled;
                item.HasTopologySlot = true;
                occupied.Add(edge);
            }
            else
            {
                item.HasTopologySlot = false;
                item.Portal.Enabled = false;
            }
        }
    }

    PeerPermissions BuildPermissions()
    {
        var permissions = PeerPermissions.None;
        if (SendInputCheck.IsChecked == true) permissions |= PeerPermissions.ControlRemote;
        if (ReceiveInputCheck.IsChecked == true) permissions |= PeerPermissions.ReceiveControl;
        if (SendClipboardCheck.IsChecked == true) permissions |= PeerPermissions.SendClipboardText | PeerPermissions.SendClipboardImage;
        if (ReceiveClipboardCheck.IsChecked == true) permissions |= PeerPermissions.ReceiveClipboardText | PeerPermissions.ReceiveClipboardImage;
        if (SendFilesCheck.IsChecked == true) permissions |= PeerPermissions.FileSend;
        if (ReceiveFilesCheck.IsChecked == true) permissions |= PeerPermissions.FileReceive;
        if (RemoteLockCheck.IsChecked == true) permissions |= PeerPermissions.LockRemote;
        return permissions;
    }

    void UpdateEditorState()
    {
        EditorPanel.IsEnabled = DeviceList.SelectedItem is not null;
        RemoveButton.IsEnabled = DeviceList.SelectedItem is not null;
    }

    /// <summary>
    /// Replaces the baseline only; drafts and pending state stay as they are.
    /// </summary>
    internal void UpdateSettingsSnapshot(AppSettings settings)
    {
        sourceSettings = settings;
    }

    /// <summary>
    /// Copies identity fields from the committed peers into the drafts. It clears the text and
    /// layout draft flags where committed values equal the draft, then settles the in-flight
    /// revocations.
    /// </summary>
    internal void CompleteApply(AppSettings settings, string message, long? appliedGeneration = null)
    {
        sourceSettings = settings;
        foreach (var item in items)
        {
            var committed = settings.Peers.FirstOrDefault(peer => peer.Id == item.Peer.Id);
            if (committed is not null)
            {
                item.Peer.RemoteDeviceId = committed.RemoteDeviceId;
                item.Peer.RemoteCertificateFingerprint = committed.RemoteCertificateFingerprint;
                item.Peer.CertificatePairingApproved = committed.CertificatePairingApproved;
                // The port is compared as invariant-culture text, the same format DeviceEditorItem
                // writes into DraftPort.
                if (item.Peer.DisplayName == committed.DisplayName
                    && item.Peer.Host == committed.Host
                    && item.DraftPort == committed.Port.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    item.HasTextDraft = false;
                var portal = settings.Portals.FirstOrDefault(candidate => candidate.TargetPeerId == item.Peer.Id);
                if (portal is not null
                    && item.Portal.LocalEdge == portal.LocalEdge
                    && item.Portal.TargetEdge == portal.TargetEdge
                    && item.Portal.Enabled == portal.Enabled)
                    item.HasLayoutDraft = false;
            }
        }
        // Without appliedGeneration and no apply in flight, the current editVersion is used, so
        // the call never counts edits as newer.
        var version = appliedGeneration ?? (applyInFlight ? inFlightVersion : editVersion);
        foreach (var id in inFlightRevokedIds) RevokedIdentityPeerIds.Remove(id);
        revokedItems.RemoveAll(entry => inFlightRevokedIds.Contains(entry.Item.Peer.Id));
        inFlightRevokedIds.Clear();
        applyInFlight = false;
        DeviceList.Items.Refresh();
        var changedDuringApply = editVersion != version;
        var invalidDraftReason = GetInvalidDraftReason();
        // Newer edits keep the workspace pending and schedule another flush. An invalid draft
        // alone keeps it pending with its message. Otherwise the editor reloads from the updated
        // items.
        hasPendingChanges = changedDuringApply || invalidDraftReason is not null;
        if (!hasPendingChanges)
        {
            LoadSelected();
            WorkspaceStatusText.Text = message;
        }
        else if (changedDuringApply)
        {
            WorkspaceStatusText.Text = "有新的编辑，等待自动保存…";
            ScheduleAutoApply();
        }
        else WorkspaceStatusText.Text = $"待补全：{invalidDraftReason}";
        RefreshTopology();
    }

    /// <summary>
    /// Discards every draft and all revocation tracking and rebuilds from settings, as the
    /// constructor does. applyInFlight is cleared without settling anything. editVersion is bumped
    /// so a generation recorded earlier no longer matches.
    /// </summary>
    internal void RestoreSettings(AppSettings settings, string message)
    {
        sourceSettings = settings;
        autoApplyTimer.Stop();
        applyInFlight = false;
        editVersion++;
        loading = true;
        try
        {
            items.Clear();
            foreach (var peer in settings.Peers)
            {
                var portal = settings.Portals.FirstOrDefault(candidate => candidate.TargetPeerId == peer.Id) ?? CreateDefaultPortal(peer.Id);
                items.Add(new DeviceEditorItem(Clone(peer), Clone(portal)));
            }
            RevokedIdentityPeerIds.Clear();
            revokedItems.Clear();
            NormalizeTopologySlots();
            DeviceList.Items.Refresh();
            DeviceList.SelectedIndex = items.Count == 0 ? -1 : 0;
            LoadSelected();
            UpdateEditorState();
            RefreshTopology();
            hasPendingChanges = false;
            WorkspaceStatusText.Text = message;
        }
        finally { loading = false; }
    }

    /// <summary>
    /// Copies edge and ratio fields for items with no layout draft. Items whose peer has no portal
    /// in settings keep their own. Nothing is marked dirty.
    /// </summary>
    internal void ApplyRemoteTopology(AppSettings settings, string message)
    {
        foreach (var item in items)
        {
            if (item.HasLayoutDraft) continue;
            var portal = settings.Portals.FirstOrDefault(candidate => candidate.TargetPeerId == item.Peer.Id);
            if (portal is null) continue;
            item.Portal.LocalEdge = portal.LocalEdge;
            item.Portal.TargetEdge = portal.TargetEdge;
            item.Portal.StartRatio = portal.StartRatio;
            item.Portal.EndRatio = portal.EndRatio;
            // A disabled peer's portal is stored disabled, so it keeps the slot it holds unless an
            // enabled portal now takes its edge.
            item.HasTopologySlot = portal.Enabled || !item.Peer.Enabled && item.HasTopologySlot &&
                !settings.Portals.Any(other => other.Enabled && other.LocalEdge == portal.LocalEdge);
        }
        DeviceList.Items.Refresh();
        LoadSelectedTopology();
        RefreshTopology();
        if (!hasPendingChanges) WorkspaceStatusText.Text = message;
    }

    internal void ApplyPeerMetadata(Guid peerId, string displayName, string host)
    {
        var item = items.FirstOrDefault(candidate => candidate.Peer.Id == peerId);
        // Skipped while the item holds unsaved text edits.
        if (item is null || item.HasTextDraft) return;
        item.Peer.DisplayName = displayName;
        item.Peer.Host = host;
        item.DisplayName = displayName;
        DeviceList.Items.Refresh();
        if (DeviceList.SelectedItem == item) LoadSelectedMetadata();
        RefreshTopology();
    }

    /// <summary>
    /// Sets the device id and fingerprint only, without marking the workspace dirty.
    /// </summary>
    internal void ApplyPeerIdentity(Guid peerId, Guid remoteDeviceId, string remoteFingerprint)
    {
        var item = items.FirstOrDefault(candidate => candidate.Peer.Id == peerId);
        if (item is null) return;
        item.Peer.RemoteDeviceId = remoteDeviceId;
        item.Peer.RemoteCertificateFingerprint = remoteFingerprint;
        DeviceList.Items.Refresh();
        if (DeviceList.SelectedItem == item) LoadSelectedIdentity();
    }

    /// <summary>
    /// The revocations rolled back are the in-flight snapshot, or every recorded one when no apply
    /// is in flight. They are reinserted in ascending index order, each index clamped to the
    /// current count. Example: an entry revoked at index 5 while 3 items remain goes to index 3.
    /// </summary>
    internal void FailApply(string message, long? appliedGeneration = null)
    {
        var version = appliedGeneration ?? (applyInFlight ? inFlightVersion : editVersion);
        var failedRevocations = applyInFlight ? new HashSet<Guid>(inFlightRevokedIds) : new HashSet<Guid>(RevokedIdentityPeerIds);
        applyInFlight = false;
        autoApplyTimer.Stop();
        DeviceEditorItem? restored = null;
        foreach (var (revoked, index) in revokedItems.Where(entry => failedRevocations.Contains(entry.Item.Peer.Id)).OrderBy(entry => entry.Index))
        {
            // Entries already back in the list are skipped.
            if (items.Contains(revoked)) continue;
            items.Insert(Math.Min(index, items.Count), revoked);
            restored ??= revoked;
        }
        revokedItems.RemoveAll(entry => failedRevocations.Contains(entry.Item.Peer.Id));
        foreach (var id in failedRevocations) RevokedIdentityPeerIds.Remove(id);
        inFlightRevokedIds.Clear();
        // The first restored item is selected only when nothing is selected.
        if (DeviceList.SelectedItem is null && restored is not null) DeviceList.SelectedItem = restored;
        UpdateEditorState();
        RefreshTopology();
        // Always pending after a failure. It retries on its own only if edits arrived after the
        // request; otherwise it waits for the next edit.
        hasPendingChanges = true;
        WorkspaceStatusText.Text = message;
        if (editVersion != version) ScheduleAutoApply();
    }

    /// <summary>
    /// Returns the first failing message in list order. ValidateItem's port write also happens
    /// here.
    /// </summary>
    string? GetInvalidDraftReason()
    {
        foreach (var item in items)
        {
            try { ValidateItem(item); }
            catch (InvalidOperationException exception) { return exception.Message; }
        }
        return null;
    }

    /// <summary>
    /// Ignored while loading, so changes the code makes to controls neither bump the version nor
    /// mark the workspace pending.
    /// </summary>
    void MarkDirty(string message = "等待自动保存…")
    {
        if (loading) return;
        editVersion++;
        hasPendingChanges = true;
        WorkspaceStatusText.Text = message;
    }

    static void SelectCombo(ComboBox combo, EdgeSide edge)
    {
        // First throws when no item's Tag matches the edge name.
        combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().First(item => string.Equals(item.Tag?.ToString(), edge.ToString(), StringComparison.Ordinal));
    }

    static PortalSettings CreateDefaultPortal(Guid peerId) => new()
    {
        TargetPeerId = peerId,
        LocalEdge = EdgeSide.Right,
        TargetEdge = EdgeSide.Left
    };

    /// <summary>
    /// Copies exactly the properties listed; any other property of PeerSettings is not carried
    /// over.
    /// </summary>
    static PeerSettings Clone(PeerSettings peer) => new()
    {
        Id = peer.Id,
        RemoteDeviceId = peer.RemoteDeviceId,
        RemoteCertificateFingerprint = peer.RemoteCertificateFingerprint,
        CertificatePairingApproved = peer.CertificatePairingApproved,
        DisplayName = peer.DisplayName,
        Host = peer.Host,
        LastKnownAddress = peer.LastKnownAddress,
        Port = peer.Port,
        DataPort = peer.DataPort,
        Enabled = peer.Enabled,
        RestrictToLocalSubnet = peer.RestrictToLocalSubnet,
        Permissions = peer.Permissions
    };

    /// <summary>
    /// Shows the first 16 characters as eight colon-separated pairs. Example: "0123456789abcdefxx"
    /// becomes "01:23:45:67:89:ab:cd:ef". Null or shorter values show the unpinned text.
    /// </summary>
    static string FormatFingerprint(string? value)
        => value is { Length: >= 16 } ? string.Join(':', Enumerable.Range(0, 8).Select(index => value.Substring(index * 2, 2))) : "未固定";

    static PortalSettings Clone(PortalSettings portal) => new()
    {
        Id = portal.Id,
        TargetPeerId = portal.TargetPeerId,
        Revision = portal.Revision,
        LocalDisplayId = portal.LocalDisplayId,
        LocalEdge = portal.LocalEdge,
        StartRatio = portal.StartRatio,
        EndRatio = portal.EndRatio,
        TargetDisplayId = portal.TargetDisplayId,
        TargetEdge = portal.TargetEdge,
        Enabled = portal.Enabled
    };

    // Items are sourced from the editable settings DTOs above, ensuring the
    // runtime applier sees exactly the same topology as the manager UI.
    sealed class DeviceEditorItem
    {
        /// <summary>
        /// DraftPort is formatted with the invariant culture so CompleteApply's text comparison
        /// matches.
        /// </summary>
        internal DeviceEditorItem(PeerSettings peer, PortalSettings portal)
        {
            Peer = peer;
            Portal = portal;
            DisplayName = peer.DisplayName;
            DraftPort = peer.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        internal string DraftPort { get; set; }
        internal bool HasTextDraft { get; set; }
        internal bool HasLayoutDraft { get; set; }
        internal PeerSettings Peer { get; }
        internal PortalSettings Portal { get; }
        /// <summary>
        /// Cleared for items with no edge; RefreshTopology lists those in the unassigned panel.
        /// </summary>
        internal bool HasTopologySlot { get; set; } = true;
        internal bool IsConnected { get; set; }
        /// <summary>
        /// List label, separate from Peer.DisplayName, so an empty name can show the fallback.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Uses Peer.Port, the last validated port, not the text being edited.
        /// </summary>
        public string HostLabel => string.IsNullOrWhiteSpace(Peer.Host) ? "尚未填写地址" : $"{Peer.Host}:{Peer.Port}";

        public string StateLabel => Peer.Enabled ? (Peer.RemoteDeviceId is null ? "等待配对" : "身份已固定") : "已停用";

        public string StateBrushKey => Peer.Enabled ? (Peer.RemoteDeviceId is null ? "WarningBrush" : "SuccessBrush") : "MutedBrush";

        /// <summary>
        /// FindResource throws when the key is missing from the application resources.
        /// </summary>
        public Brush StateBrush => (Brush)Application.Current.FindResource(StateBrushKey);
    }

    sealed class DiscoveredDeviceOption(DiscoveredZalroLiaDevice device)
    {
        internal DiscoveredZalroLiaDevice Device { get; } = device;
        public string Label { get; } = $"{device.DeviceName} · {device.Address}:{device.InputPort}";
    }
}
