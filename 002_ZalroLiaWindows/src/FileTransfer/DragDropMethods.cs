using System.Windows;
using System.Windows.Interop;

namespace ZalroLia.Windows.FileTransfer;

internal static class DragDropMethods
{
    /// <summary>
    /// The files of a drag: the selection prefetched when the drag started, or, when there is none,
    /// the selection of the source window read now. This program's own window is never a source.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> DrainFileDragPathsAsync(Window owner, Task<IReadOnlyList<string>>? pathsTask, nint sourceWindow)
    {
        IReadOnlyList<string> paths = pathsTask is null ? [] : await pathsTask;
        if (paths.Count > 0) return paths;
        if (sourceWindow == new WindowInteropHelper(owner).Handle) sourceWindow = 0;
        return await ExplorerFileDragResolver.GetSelectedPathsAsync(sourceWindow);
    }
}
