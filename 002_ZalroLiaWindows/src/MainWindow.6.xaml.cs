/*
 * Holds update-preference saving and the teardown of a sharing session. SaveUpdatePreferencesAsync
 * serializes settings changes through settingsMutationGate and reassigns loadedSettings only after
 * a successful save, then passes the new settings to deviceWorkspace. StopSessionCoreAsync unhooks
 * each service's events before disposing it: pairing, discovery, file clipboard, file transfer,
 * clipboard, data hub, input coordinator, then the transport hub and identity. If revocation
 * management is requested and the licence is still revoked, it returns after the coordinator. In
 * that case the transport hub, identity and peer endpoints stay in place and the UI is set to that
 * state.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;
using ZalroLia.Core.Configuration;
using ZalroLia.Core;
using ZalroLia.Core.Protocol;
using ZalroLia.Core.Security;
using ZalroLia.Core.DataTransfer;
using ZalroLia.Core.Session;
using ZalroLia.Core.Transport;
using ZalroLia.Windows.ClipboardSync;
using ZalroLia.Windows.FileTransfer;
using ZalroLia.Windows.Input;
using ZalroLia.Windows.Interop;
using ZalroLia.Windows.Networking;
using ZalroLia.Windows.SystemIntegration;
using ZalroLia.Windows.Updates;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Microsoft.Win32;
using ZalroLia.Core.Licensing;
using ZalroLia.Windows.Licensing;
using ZalroLia.Windows.Distribution;
namespace ZalroLia.Windows;

public partial class MainWindow : System.Windows.Window
{
	private async Task SaveUpdatePreferencesAsync(CancellationToken token, bool? enabled = null, DateTimeOffset? attempt = null)
	{
		// Holding the gate across capture, save and reassignment stops another caller from
		// capturing loadedSettings in between and losing one of the two changes. The finally
		// releases it even on cancellation or a failed save.
		await settingsMutationGate.WaitAsync(token);
		try
		{
			token.ThrowIfCancellationRequested();
			// Once exit has been requested, no further preference writes happen and the caller
			// sees a cancellation, just as for a cancelled token.
			if (exitRequested)
			{
				throw new OperationCanceledException(token);
			}
			// Edits go to the captured snapshot, and a null argument leaves its field unchanged.
			// loadedSettings is reassigned only after SaveSettingsAsync completes without
			// throwing.
			var settings = SettingsSnapshot.Capture(loadedSettings);
			if (enabled.HasValue)
			{
				settings.AutoCheckForUpdates = enabled.Value;
			}
			if (attempt.HasValue)
			{
				settings.LastAutomaticUpdateCheckUtc = attempt.Value;
			}
			await SaveSettingsAsync(settings);
			loadedSettings = settings;
			deviceWorkspace?.UpdateSettingsSnapshot(loadedSettings);
		}
		finally
		{
			settingsMutationGate.Release();
		}
	}

	private async Task StopSessionCoreAsync(bool keepRevocationManagement = false)
	{
		// The flag is honoured only when a transport hub exists and the licence snapshot is
		// Revoked. Otherwise it becomes false and the full teardown below runs.
		keepRevocationManagement = keepRevocationManagement
			&& transportHub is not null
			&& licenseRuntime?.GetSnapshot().Status == LicenseStatus.Revoked;
		if (!keepRevocationManagement)
		{
			peerEndpoints = null;
		}
		// Set back to true near the end only if the retained-management path is taken.
		managementRetainedForRevocation = false;
		coordinator?.Stop();
		await StopSharedCodePairingAsync();
		await StopInteractivePairingAsync();
		preparingFileTransfer?.Cancel();
		activeOutgoingTransfers.Clear();

		// Each service is taken from its field and the field is nulled before awaiting disposal,
		// so code running during the await sees it as gone. Handlers are unhooked first so events
		// raised while disposing do not reach this window.
		var discovery = discoveryService;
		discoveryService = null;
		if (discovery is not null)
		{
			discovery.DeviceDiscovered -= Discovery_DeviceDiscovered;
			discovery.StatusChanged -= Discovery_StatusChanged;
			await discovery.DisposeAsync();
		}

		var fileClipboard = fileClipboardController;
		fileClipboardController = null;
		if (fileClipboard is not null)
		{
			// The coordinator is disposed further down and is still alive here, so its events that
			// target this controller must be unhooked now.
			if (coordinator is not null)
			{
				coordinator.FileClipboardPasteRequested -= fileClipboard.AuthorizePaste;
			}
			fileClipboard.StatusChanged -= Clipboard_StatusChanged;
			await fileClipboard.DisposeAsync();
		}

		var fileTransfer = fileTransferController;
		fileTransferController = null;
		if (fileTransfer is not null)
		{
			fileTransfer.StatusChanged -= FileTransfer_StatusChanged;
			fileTransfer.ConfirmIncomingAsync = null;
			await fileTransfer.DisposeAsync();
		}

		CloseTransferProgressWindows();
		fileDragIndicator?.Close();
		fileDragIndicator = null;
		pendingFileDrag = null;
		prefetchedFileDragPaths = null;
		// Zero clears the remembered source window handle together with the prefetched paths.
		prefetchedFileDragSourceWindow = 0;

		var clipboard = clipboardController;
		clipboardController = null;
		if (clipboard is not null)
		{
			if (coordinator is not null)
			{
				coordinator.ClipboardTraversalCommitted -= clipboard.NotifyTraversal;
			}
			if (coordinator is not null)
			{
				coordinator.ClipboardControlEntered -= clipboard.NotifyIncomingControl;
			}
			clipboard.StatusChanged -= Clipboard_StatusChanged;
			await clipboard.DisposeAsync();
		}

		var hub = dataHub;
		dataHub = null;
		if (hub is not null)
		{
			if (dataEndpointObserver is not null)
			{
				// Unsubscribing needs the same delegate instance that was added, which is why the
				// observer is kept in a field and then nulled.
				hub.PeerEndpointAuthenticated -= dataEndpointObserver;
			}
			dataEndpointObserver = null;
			hub.StatusChanged -= DataHub_StatusChanged;
			await hub.DisposeAsync();
		}

		var inputCoordinator = coordinator;
		coordinator = null;
		if (inputCoordinator is not null)
		{
			inputCoordinator.StateChanged -= Coordinator_StateChanged;
			inputCoordinator.InputFaulted -= Coordinator_InputFaulted;
			inputCoordinator.BroadcastStateChanged -= Coordinator_BroadcastStateChanged;
			inputCoordinator.FileDragEdgeRequested -= Coordinator_FileDragEdgeRequested;
			inputCoordinator.FileDragSourceCandidateStarted -= Coordinator_FileDragSourceCandidateStarted;
			if (fileDropRequested is not null)
			{
				inputCoordinator.FileDragDropRequested -= fileDropRequested;
			}
			fileDropRequested = null;
			inputCoordinator.FileDragReady -= Coordinator_FileDragReady;
			inputCoordinator.IncomingFileDragStateChanged -= Coordinator_IncomingFileDragStateChanged;
			inputCoordinator.ReverseFileDragRequested -= Coordinator_ReverseFileDragRequested;
			inputCoordinator.RemoteLockRequested -= Coordinator_RemoteLockRequested;
			inputCoordinator.IncomingControlStateChanged -= Coordinator_IncomingControlStateChanged;
			inputCoordinator.TopologyUpdateReceived -= Coordinator_PortalRevisionReceived;
			inputCoordinator.Dispose();
			// Passing only Continuous clears any earlier system- or display-required flags, so the
			// machine can sleep again once input sharing stops.
			NativeMethods.SetThreadExecutionState(ExecutionState.Continuous);
		}

		// The revocation condition is checked again after the awaits above. Only if it still holds
		// are the transport hub and identity kept, with Start disabled and Stop enabled so the
		// remaining connection can still be stopped.
		if (keepRevocationManagement
			&& transportHub is not null
			&& licenseRuntime?.GetSnapshot().Status == LicenseStatus.Revoked)
		{
			managementRetainedForRevocation = true;
			TransportStatusTextBlock.Text = "此授权已取消；共享已停止，设备管理连接保留。";
			ControlStatusTextBlock.Text = "输入：已停止";
			StartButton.IsEnabled = false;
			StopButton.IsEnabled = true;
			RefreshPeerConnectionStatus();
			UpdateFileActionState();
			UpdateCommandActionState();
			return;
		}

		// Full teardown: endpoints and status trackers are cleared before the transport is
		// disposed.
		peerEndpoints = null;
		var transport = transportHub;
		transportHub = null;
		peerTransportStatuses.Clear();
		connectionStatus.Reset();
		dataConnectionStatus.Reset();
		if (transport is not null)
		{
			transport.StatusChanged -= Transport_StatusChanged;
			transport.PeerLatencyMeasured -= Transport_PeerLatencyMeasured;
			if (peerMetadataObserver is not null)
			{
				transport.PeerMetadataReceived -= peerMetadataObserver;
			}
			if (inputEndpointObserver is not null)
			{
				transport.PeerEndpointAuthenticated -= inputEndpointObserver;
			}
			peerMetadataObserver = null;
			inputEndpointObserver = null;
			await transport.DisposeAsync();
			transport.PersistEnrollmentAsync = null;
		}

		var currentIdentity = identity;
		identity = null;
		// Identity is disposed only after the transport hub has been disposed; the UI then returns
		// to its stopped state.
		currentIdentity?.Dispose();
		FingerprintTextBlock.Text = "启动后显示";
		TransportStatusTextBlock.Text = "未启动";
		ControlStatusTextBlock.Text = "输入：已停止";
		UpdateVisualStatus(TransportStatus.Stopped, "未启动");
		RefreshPeerConnectionStatus();
		StartButton.IsEnabled = true;
		StopButton.IsEnabled = false;
		UpdateFileActionState();
		UpdateCommandActionState();
	}
}
