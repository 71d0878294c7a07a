/*
 * Lets the user drag a device card from an edge slot or the unassigned list onto one of the four
 * slots, and draws the slot cards. A press selects the card and captures the mouse to the control.
 * Movement past the system threshold starts dragging, which shows a floating preview and a drop
 * outline. Releasing over a slot calls AssignSlot; releasing elsewhere, Escape, lost capture or
 * unload cancels. CancelLayoutDrag is the single reset and runs at the start and end of every
 * drag.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.Networking;
using ZalroLia.Windows.Networking;

namespace ZalroLia.Windows.Configuration;

public partial class DeviceWorkspaceControl
{
    /// <summary>
    /// The press sets origin and item. layoutDragging turns true only past the threshold. Cursor,
    /// window and source opacity are kept for restoring.
    /// </summary>
    Point? layoutDragOrigin;
    DeviceEditorItem? layoutDragItem;
    bool layoutDragging;
    Cursor? previousDragCursor;
    Window? layoutDragWindow;
    UIElement? layoutDragSource;
    double layoutDragSourceOpacity;

    void InitializeLayoutDrag()
    {
        // handledEventsToo is true, so moves and releases reach these handlers even when child
        // controls mark them handled.
        AddHandler(Mouse.PreviewMouseMoveEvent, new MouseEventHandler(LayoutDrag_MouseMove), true);
        AddHandler(Mouse.PreviewMouseUpEvent, new MouseButtonEventHandler(LayoutDrag_MouseUp), true);
        LostMouseCapture += (_, _) => CancelLayoutDrag();
        Unloaded += (_, _) => CancelLayoutDrag();
        PreviewKeyDown += LayoutDrag_PreviewKeyDown;
    }

    /// <summary>
    /// Only an occupied slot starts a drag; the press is marked handled and BeginLayoutDrag does
    /// the selecting.
    /// </summary>
    void TopologySlot_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Button { Tag: string tag } || !Enum.TryParse(tag, out EdgeSide edge)) return;
        var item = items.FirstOrDefault(candidate => candidate.HasTopologySlot && candidate.Portal.LocalEdge == edge);
        if (item is null) return;
        BeginLayoutDrag(item, e.GetPosition(this));
        e.Handled = true;
    }

    void UnassignedList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (UnassignedList.ContainerFromElement(e.OriginalSource as DependencyObject) is not ListBoxItem { DataContext: DeviceEditorItem item }) return;
        BeginLayoutDrag(item, e.GetPosition(this));
        e.Handled = true;
    }

    /// <summary>
    /// Cancels any earlier drag, captures the draft and selects the item. If mouse capture fails,
    /// no drag state is set.
    /// </summary>
    void BeginLayoutDrag(DeviceEditorItem item, Point position)
    {
        CancelLayoutDrag();
        CaptureSelectedDraft();
        DeviceList.SelectedItem = item;
        if (!CaptureMouse()) return;

        layoutDragItem = item;
        layoutDragOrigin = position;
        previousDragCursor = Cursor;
        layoutDragWindow = Window.GetWindow(this);
        // A window-level handler with handledEventsToo lets Escape cancel the drag while keyboard
        // focus is outside this control.
        layoutDragWindow?.AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(LayoutDrag_PreviewKeyDown), true);
    }

    void LayoutDrag_MouseMove(object sender, MouseEventArgs e)
    {
        if (layoutDragItem is null) return;
        // A move with the left button already up means the release was missed, so the drag is
        // dropped.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            CancelLayoutDrag();
            return;
        }

        UpdateLayoutDrag(e.GetPosition(this));
        e.Handled = true;
    }

    internal void UpdateLayoutDrag(Point position)
    {
        if (layoutDragItem is null || layoutDragOrigin is not { } origin) return;
        // Once dragging starts, the threshold is not checked again.
        if (!layoutDragging && !ExceedsDragThreshold(origin, position)) return;

        layoutDragging = true;
        Cursor = Cursors.SizeAll;
        ShowLayoutDragFeedback(layoutDragItem, position);
    }

    void LayoutDrag_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || layoutDragItem is null) return;
        CompleteLayoutDrag(e.GetPosition(this));
        e.Handled = true;
    }

    /// <summary>
    /// A target is taken only when a drag actually started, so a press and release without movement
    /// changes nothing. The drag is cancelled first to restore cursor and capture before AssignSlot
    /// redraws. Dropping on the item's own slot does nothing.
    /// </summary>
    internal void CompleteLayoutDrag(Point position)
    {
        var draggedItem = layoutDragItem;
        EdgeSide? targetEdge = null;
        if (layoutDragging && draggedItem is not null)
        {
            var slot = FindLayoutDropSlot(position);
            if (slot is not null) targetEdge = Enum.Parse<EdgeSide>((string)slot.Tag);
        }
        CancelLayoutDrag();
        if (draggedItem is not null && items.Contains(draggedItem) && targetEdge is { } edge
            && (!draggedItem.HasTopologySlot || draggedItem.Portal.LocalEdge != edge))
            AssignSlot(draggedItem, edge);
    }

    void CancelLayoutDrag()
    {
        // The handler is removed with a new delegate, which matches because delegates compare by
        // target and method. Fields are cleared, so a second call triggered through
        // LostMouseCapture finds nothing left to restore.
        layoutDragWindow?.RemoveHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(LayoutDrag_PreviewKeyDown));
        layoutDragWindow = null;
        if (layoutDragItem is not null) Cursor = previousDragCursor;
        ClearLayoutDragFeedback();
        layoutDragItem = null;
        layoutDragOrigin = null;
        layoutDragging = false;
        if (IsMouseCaptured) ReleaseMouseCapture();
    }

    void LayoutDrag_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || layoutDragItem is null) return;
        CancelLayoutDrag();
        e.Handled = true;
    }

    /// <summary>
    /// Tests the point in each slot's own coordinates against its rendered size, in the order Top,
    /// Bottom, Left, Right. Hidden or disabled slots never match.
    /// </summary>
    Button? FindLayoutDropSlot(Point position) => new[] { TopSlotButton, BottomSlotButton, LeftSlotButton, RightSlotButton }
        .FirstOrDefault(slot => slot.IsVisible && slot.IsEnabled && new Rect(default, slot.RenderSize).Contains(TranslatePoint(position, slot)));

    void ShowLayoutDragFeedback(DeviceEditorItem item, Point position)
    {
        if (LayoutDragOverlay.Visibility != Visibility.Visible)
        {
            LayoutDragName.Text = item.DisplayName;
            LayoutDragAddress.Text = string.IsNullOrWhiteSpace(item.Peer.Host) ? "未填写地址" : item.Peer.Host;
            // The source is the slot button or the unassigned list container; it stays null when
            // no container was generated for the item.
            layoutDragSource = item.HasTopologySlot
                ? new[] { TopSlotButton, BottomSlotButton, LeftSlotButton, RightSlotButton }
                    .FirstOrDefault(slot => (string)slot.Tag == item.Portal.LocalEdge.ToString())
                : UnassignedList.ItemContainerGenerator.ContainerFromItem(item) as UIElement;
            if (layoutDragSource is not null)
            {
                layoutDragSourceOpacity = layoutDragSource.Opacity;
                layoutDragSource.Opacity = 0.45;
            }
            LayoutDragOverlay.Visibility = Visibility.Visible;
        }

        var local = TranslatePoint(position, LayoutDragOverlay);
        // The preview sits 16 px past the pointer and is clamped inside the overlay. Example:
        // overlay width 600 and pointer at x 550 give 566, clamped to 410.
        Canvas.SetLeft(LayoutDragPreview, Math.Clamp(local.X + 16, 0, Math.Max(0, LayoutDragOverlay.ActualWidth - 190)));
        Canvas.SetTop(LayoutDragPreview, Math.Clamp(local.Y + 16, 0, Math.Max(0, LayoutDragOverlay.ActualHeight - Math.Max(92, LayoutDragPreview.ActualHeight))));

        var slot = FindLayoutDropSlot(position);
        LayoutDropOutline.Visibility = slot is null ? Visibility.Collapsed : Visibility.Visible;
        if (slot is null)
        {
            LayoutDragHint.Text = "移到四向位置；在外松开取消";
            return;
        }

        var slotOrigin = slot.TranslatePoint(default, LayoutDragOverlay);
        Canvas.SetLeft(LayoutDropOutline, slotOrigin.X);
        Canvas.SetTop(LayoutDropOutline, slotOrigin.Y);
        LayoutDropOutline.Width = slot.ActualWidth;
        LayoutDropOutline.Height = slot.ActualHeight;

        var edge = Enum.Parse<EdgeSide>((string)slot.Tag);
        var occupied = items.Any(candidate => candidate != item && candidate.HasTopologySlot && candidate.Portal.LocalEdge == edge);
        var side = edge switch { EdgeSide.Top => "上方", EdgeSide.Bottom => "下方", EdgeSide.Left => "左侧", _ => "右侧" };
        // Three hints: dropping on the item's own slot keeps it, an occupied slot swaps, an empty
        // slot moves.
        LayoutDragHint.Text = item.HasTopologySlot && item.Portal.LocalEdge == edge
            ? "松开：保持原位置"
            : occupied ? $"松开：移到{side}并交换位置" : $"松开：移到{side}";
    }

    void ClearLayoutDragFeedback()
    {
        LayoutDragOverlay.Visibility = Visibility.Collapsed;
        LayoutDropOutline.Visibility = Visibility.Collapsed;
        if (layoutDragSource is not null) layoutDragSource.Opacity = layoutDragSourceOpacity;
        layoutDragSource = null;
    }

    /// <summary>
    /// Rebuilds the card on every call and uses resource references so theme brushes apply. The
    /// selected state overrides the state text brush.
    /// </summary>
    void SetSlot(Button button, EdgeSide edge, string emptyText)
    {
        var item = items.FirstOrDefault(candidate => candidate.HasTopologySlot && candidate.Portal.LocalEdge == edge);
        var selected = item is not null && DeviceList.SelectedItem == item;
        var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        if (item is null)
        {
            // 空插槽表达的是“添加电脑”，而不能只是角落里的一个加号。
            var plus = new Path
            {
                Data = Geometry.Parse("M9,1 L9,17 M1,9 L17,9"),
                Width = 18,
                Height = 18,
                StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            plus.SetResourceReference(Shape.StrokeProperty, "MutedBrush");
            content.Children.Add(plus);
        }
        else
        {
            // 卡片在留存彩色描边的同时提供语义文字，避免不同灰阶主题降低色弱用户的读取难度。
            content.Children.Add(new TextBlock { Text = item.DisplayName, FontWeight = FontWeights.SemiBold, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis });
            content.Children.Add(new TextBlock { Text = item.HostLabel, FontSize = 10, TextTrimming = TextTrimming.CharacterEllipsis });
            var state = new TextBlock { Text = $"{(item.Peer.Enabled ? (item.Peer.RemoteDeviceId is null ? "待配对" : "已授权") : "已停用")} · {(item.IsConnected ? "在线" : "离线")}", FontSize = 10, TextTrimming = TextTrimming.CharacterEllipsis };
            state.SetResourceReference(TextBlock.ForegroundProperty, selected ? "SelectedTextBrush" : item.StateBrushKey);
            content.Children.Add(state);
        }
        button.Content = content;
        button.HorizontalContentAlignment = item is null ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
        button.VerticalContentAlignment = VerticalAlignment.Center;
        button.Padding = new Thickness(7, 3, 7, 3);
        button.ToolTip = item is null ? $"本机{emptyText}：点击填写电脑地址，完整后自动添加" : $"本机{emptyText}：{item.DisplayName} · {item.HostLabel}；拖拽移动或交换位置";
        button.SetResourceReference(Control.ForegroundProperty, selected ? "SelectedTextBrush" : "InkBrush");
        button.SetResourceReference(Control.BackgroundProperty, selected ? "SelectedBrush" : "SurfaceBrush");
        button.SetResourceReference(Control.BorderBrushProperty, selected ? "AccentBrush" : "LineBrush");
    }

    /// <summary>
    /// When false, FlushAutoApply only reports a status and sends nothing.
    /// </summary>
    internal bool AutomaticApplyEnabled { get; set; } = true;
    internal IReadOnlyList<PeerSettings> AutoApplyPeers => autoApplyPeers;
    internal IReadOnlyList<PortalSettings> AutoApplyPortals => autoApplyPortals;
    internal long EditVersion => editVersion;
    /// <summary>
    /// The generation captured at request time, for the host to pass back as appliedGeneration.
    /// </summary>
    internal long AutoApplyRequestedGeneration => inFlightVersion;
}
