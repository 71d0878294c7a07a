// Temporary stand-ins (helper m) for the members MainWindow and App use of types that issue 12 owns;
// deleted on merge. Bodies do nothing useful: the real types replace them.
using System.Drawing;
using System.Windows;
using ZalroLia.Core.Clipboard;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.DataTransfer;
using ZalroLia.Windows.FileTransfer;
using ZalroLia.Windows.Input;

namespace ZalroLia.Windows.FileTransfer
{
    // The two FileTransferController members MainWindow calls that exist nowhere yet.
    internal sealed partial class FileTransferController
    {
        internal Task<bool> CanReceiveFromPeerAsync(Guid peerId) => Task.FromResult(false);
        internal Task SendDroppedPathsAsync(IReadOnlyList<string> paths, Guid peerId, DataSessionLease lease, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    internal sealed class FileTransferProgressWindow : Window
    {
        internal FileTransferProgressWindow(Window owner, FileTransferStatus status) { }
        internal void Update(FileTransferStatus status) { }
    }

    internal sealed class ElevatedFileDropSupport
    {
        internal ElevatedFileDropSupport(Window owner, Func<IReadOnlyList<string>, Task> onDrop) { }
    }

    /// <summary>An outgoing drag across a screen edge, from TryStartFileDrag until FileDragReady.</summary>
    internal sealed record PendingFileDrag(Guid PeerId, int Generation, IReadOnlyList<string> Paths);

    internal static class DragDropMethods
    {
        internal static Task<IReadOnlyList<string>> DrainFileDragPathsAsync(Window owner, Task<IReadOnlyList<string>>? pathsTask, nint sourceWindow) =>
            Task.FromResult<IReadOnlyList<string>>([]);
    }

    internal static class ExplorerFileDragResolver
    {
        internal static Task<IReadOnlyList<string>> GetSelectedPathsAsync(IntPtr preferredWindow = default, CancellationToken cancellationToken = default) =>
            Task.FromResult(GetSelectedPaths(preferredWindow));
        internal static IReadOnlyList<string> GetSelectedPaths(IntPtr preferredWindow = default) => [];
    }
}

namespace ZalroLia.Windows.ClipboardSync
{
    // Issue 12.
    internal sealed class ClipboardSyncController : IAsyncDisposable
    {
        internal ClipboardSyncController(Window window, AppSettings settings, MultiPeerDataHub hub) { }
        internal Func<Guid, int, bool>? CanSupplyHandoff { get; set; }
        internal Func<Guid, int, bool>? CanAcceptHandoff { get; set; }
        internal Func<Guid?, int, bool>? IsHandoffDestinationActive { get; set; }
        internal event Action<string>? StatusChanged { add { } remove { } }
        internal void NotifyTraversal(ClipboardTraversal? traversal) { }
        internal void NotifyIncomingControl(Guid peerId, int generation) { }
        internal void Start(bool observeSystemClipboard) { }
        internal void UpsertPeer(PeerSettings peer) { }
        internal void RemovePeer(Guid peerId) { }
        internal void UpdatePeerPermissions(Guid peerId, PeerPermissions permissions) { }
        internal Task<bool> SendClipboardContentAsync(Guid peerId, ClipboardContent content) => Task.FromResult(false);
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    internal sealed class FileClipboardController : IAsyncDisposable
    {
        internal FileClipboardController(Window window, AppSettings settings, MultiPeerDataHub hub, FileTransferController files) { }
        internal event Action<string>? StatusChanged { add { } remove { } }
        internal void Start(bool observeSystemClipboard = true) { }
        internal void UpsertPeer(PeerSettings peer) { }
        internal void RemovePeer(Guid peerId) { }
        internal void UpdatePeerPermissions(Guid peerId, PeerPermissions permissions) { }
        internal void AuthorizePaste() { }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    internal sealed record ScreenshotCaptureResult(Rectangle Bounds, byte[] PngBytes)
    {
        internal ClipboardContent ToClipboardContent() => new() { Image = PngBytes };
    }

    internal enum ScreenshotOutputKind
    {
        Image,
        File
    }

    internal sealed record ScreenshotEditResult(ScreenshotCaptureResult Capture, ScreenshotOutputKind Output);

    internal static class ScreenCaptureService
    {
        internal static Task<ScreenshotCaptureResult> CaptureVirtualDesktopImageAsync() =>
            Task.FromResult(new ScreenshotCaptureResult(Rectangle.Empty, []));
    }

    internal static class ScreenshotRegionSelectionWindow
    {
        internal static ScreenshotEditResult? Edit(ScreenshotCaptureResult source, bool canSendImage, bool canSendFile) => null;
    }
}
