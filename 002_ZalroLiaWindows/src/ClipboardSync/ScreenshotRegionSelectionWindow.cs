/*
 * Shows a full-screen modal overlay over a captured desktop image so the user can pick a region
 * and annotate it, then returns the cropped, annotated PNG. The user picks the region by dragging,
 * by clicking a detected window, or by taking the whole current screen. Edit builds the window and
 * shows it as a dialog, then returns the result field, which only Finish sets. The window has a
 * selection mode, where hovering highlights window rectangles and dragging draws a selection, and
 * an editing mode, which starts at EnterEditing and ends at ResetSelection. In editing mode the
 * selection is fixed, shapes can be drawn inside it, and undo/redo stacks track them. Positions
 * live in root-relative DIPs and are converted to the capture's physical pixels by ToPhysical and
 * ToDip, using the ratio between root's actual size and source.Bounds. On finish, the dim, chrome
 * and toolbar layers are hidden, root is rendered at capture resolution, and the result is cropped
 * to the selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using DrawingPoint = System.Drawing.Point;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;

namespace ZalroLia.Windows.ClipboardSync;

/// <summary>
/// Its private constructor is reached only through Edit, which also sets which send actions are
/// allowed.
/// </summary>
internal sealed class ScreenshotRegionSelectionWindow : Window
{
    /// <summary>
    /// In DIPs. A drag under 5 in either direction counts as a click and falls back to the hovered
    /// window rectangle, and EnterEditing refuses any selection smaller than this.
    /// </summary>
    private const double MinimumSelectionSize = 5;
    private readonly ScreenshotCaptureResult source;
    private readonly bool canSendImage;
    private readonly bool canSendFile;
    /// <summary>
    /// Physical-pixel rectangles enumerated once for the capture bounds; every hover lookup
    /// searches this same list through FindAt.
    /// </summary>
    private readonly IReadOnlyList<Rectangle> windowCandidates;
    /// <summary>
    /// Children are stacked in add order: image, annotations, dim shade, outlines and label, then
    /// toolbars. Annotations sit directly over the image, so they survive in the render when the
    /// layers above are hidden.
    /// </summary>
    private readonly Grid root = new();
    private readonly Canvas annotationCanvas = new();
    private readonly Canvas chromeCanvas = new();
    /// <summary>
    /// Not hit-testable, so the shade never swallows mouse presses meant for the window.
    /// </summary>
    private readonly Canvas dimCanvas = new() { IsHitTestVisible = false };
    private readonly Border selectionBorder = CreateOutline(2, Color.FromRgb(42, 116, 232));
    private readonly Border hoverBorder = CreateOutline(2, Color.FromRgb(40, 196, 112));
    private readonly TextBlock sizeLabel = new() { Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromArgb(225, 24, 30, 42)), Padding = new Thickness(7, 3, 7, 3), FontSize = 12 };
    private readonly Border modeToolbar;
    private readonly Border editToolbar;
    /// <summary>
    /// Filled by CreateToolButton so that SelectAnnotationTool can restyle every tool button at
    /// once.
    /// </summary>
    private readonly Dictionary<AnnotationTool, Button> toolButtons = new();
    private readonly StackPanel annotationColorPanel = new() { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 3, 0, 0) };
    /// <summary>
    /// Committed shapes, newest on top; Undo pops from here and Redo pushes back.
    /// </summary>
    private readonly Stack<UIElement> annotations = new();
    private readonly Stack<UIElement> redoAnnotations = new();
    private Point dragStart;
    private Point annotationStart;
    /// <summary>
    /// The last window rectangle found under the cursor, in physical pixels. A zero width means no
    /// usable rectangle, and OnMouseLeftButtonUp then looks one up again.
    /// </summary>
    private Rectangle hoverPhysical;
    /// <summary>
    /// The selection in root DIP coordinates; ResetSelection sets it to Rect.Empty.
    /// </summary>
    private Rect selectionDip;
    /// <summary>
    /// The shape being dragged out between left-down and left-up; non-null means the current drag
    /// is drawing, not selecting.
    /// </summary>
    private UIElement? activeAnnotation;
    private AnnotationTool activeTool = AnnotationTool.None;
    private Brush activeBrush = new SolidColorBrush(Color.FromRgb(239, 68, 68));
    /// <summary>
    /// True only between left-down and left-up while not editing.
    /// </summary>
    private bool selecting;
    private bool editing;
    private ScreenshotEditResult? result;

    private ScreenshotRegionSelectionWindow(ScreenshotCaptureResult source, bool canSendImage, bool canSendFile)
    {
        this.source = source;
        this.canSendImage = canSendImage;
        this.canSendFile = canSendFile;
        // Enumerated once here, so windows that move while the overlay is open are not
        // re-detected.
        windowCandidates = WindowRegionDetector.Enumerate(source.Bounds);
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        // Covers the whole virtual screen, so one window spans every monitor.
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
        Background = Brushes.Black;
        Cursor = Cursors.Cross;

        // Fill stretch maps the capture linearly onto root's DIP area, which is what the scale
        // factors in ToPhysical and ToDip assume.
        root.Children.Add(new Image { Source = Decode(source.PngBytes), Stretch = Stretch.Fill });
        root.Children.Add(annotationCanvas);
        root.Children.Add(dimCanvas);
        chromeCanvas.Children.Add(hoverBorder);
        chromeCanvas.Children.Add(selectionBorder);
        chromeCanvas.Children.Add(sizeLabel);
        root.Children.Add(chromeCanvas);
        modeToolbar = CreateModeToolbar();
        editToolbar = CreateEditToolbar();
        root.Children.Add(modeToolbar);
        root.Children.Add(editToolbar);
        Content = root;
        // Root has an actual size only after layout, so the first hover rectangle is computed once
        // the window has loaded.
        Loaded += delegate
        {
            // The pointer position is already in physical pixels, so it goes straight to FindAt
            // along with the bounds of the screen containing it.
            var position = System.Windows.Forms.Cursor.Position;
            hoverPhysical = WindowRegionDetector.FindAt(position, windowCandidates, System.Windows.Forms.Screen.FromPoint(position).Bounds);
            UpdateHover(ToDip(hoverPhysical));
            // Takes keyboard focus so Escape and Enter work before the user clicks anything.
            Keyboard.Focus(this);
        };
        // Preview (tunnelling) events let the window see mouse input before child controls. The
        // left-button handler defers to buttons through IsInteractiveControl.
        PreviewKeyDown += OnPreviewKeyDown;
        PreviewMouseLeftButtonDown += OnMouseLeftButtonDown;
        PreviewMouseMove += OnMouseMove;
        PreviewMouseLeftButtonUp += OnMouseLeftButtonUp;
        // Right-click backs out one level: from editing back to selection, and from selection it
        // cancels the dialog.
        PreviewMouseRightButtonDown += delegate(object _, MouseButtonEventArgs e) { if (editing) ResetSelection(); else Cancel(); e.Handled = true; };
    }

    /// <summary>
    /// Returns null when the user cancels. A preview offers neither send; a sample image stands in
    /// for the captured desktop, so the editor can be shown without the user's screen.
    /// </summary>
    internal static ScreenshotEditResult? Edit(ScreenshotCaptureResult source, bool canSendImage = false, bool canSendFile = false,
        bool previewOnly = false, bool useSampleImage = false)
    {
        // previewOnly turns off both sends. useSampleImage swaps in a generated image with the
        // same bounds, so the coordinate mapping is unchanged.
        var window = new ScreenshotRegionSelectionWindow(useSampleImage ? SampleImage(source.Bounds) : source,
            canSendImage && !previewOnly, canSendFile && !previewOnly);
        // ShowDialog blocks until Finish or Cancel sets DialogResult, or until the window closes
        // some other way. In that last case result stays null.
        window.ShowDialog();
        return window.result;
    }

    private static ScreenshotCaptureResult SampleImage(Rectangle bounds)
    {
        // The sample matches the capture size. With 1920×1080 bounds, a WhiteSmoke block of
        // 960×540 is drawn at (320, 180) on a dark blue background.
        using var bitmap = new System.Drawing.Bitmap(bounds.Width, bounds.Height);
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
        {
            graphics.Clear(System.Drawing.Color.FromArgb(32, 58, 94));
            graphics.FillRectangle(System.Drawing.Brushes.WhiteSmoke, bounds.Width / 6, bounds.Height / 6, bounds.Width / 2, bounds.Height / 2);
        }
        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        return new ScreenshotCaptureResult(bounds, stream.ToArray());
    }

    private Border CreateModeToolbar()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // Gives three choices: start a fresh drag selection, take the monitor under the pointer,
        // or cancel.
        panel.Children.Add(CreateButton("区域截图", delegate { ResetSelection(); }, isPrimary: true));
        panel.Children.Add(CreateButton("全屏截图", delegate { SelectCurrentScreen(); }));
        panel.Children.Add(CreateButton("取消", delegate { Cancel(); }));
        return CreateToolbar(panel, HorizontalAlignment.Center, VerticalAlignment.Top, new Thickness(0, 18, 0, 0));
    }

    private Border CreateEditToolbar()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(CreateToolButton("矩形", AnnotationTool.Rectangle));
        panel.Children.Add(CreateToolButton("圆形", AnnotationTool.Ellipse));
        panel.Children.Add(CreateToolButton("箭头", AnnotationTool.Arrow));
        panel.Children.Add(CreateToolButton("画笔", AnnotationTool.Pen));
        panel.Children.Add(CreateSeparator());
        annotationColorPanel.Children.Add(CreateColorButton(Color.FromRgb(239, 68, 68), "红色"));
        annotationColorPanel.Children.Add(CreateColorButton(Color.FromRgb(245, 158, 11), "黄色"));
        annotationColorPanel.Children.Add(CreateColorButton(Color.FromRgb(37, 99, 235), "蓝色"));
        // The file-send and image-send buttons are disabled when not permitted, and Finish checks
        // the same flags again for keyboard-triggered sends.
        panel.Children.Add(CreateButton("撤销", delegate { Undo(); }));
        panel.Children.Add(CreateButton("重做", delegate { Redo(); }));
        panel.Children.Add(CreateButton("重选", delegate { ResetSelection(); }));
        panel.Children.Add(CreateButton("文件发送", delegate { Finish(ScreenshotOutputKind.File); }, isEnabled: canSendFile));
        var cancelButton = CreateButton("×", delegate { Cancel(); });
        cancelButton.ToolTip = "取消截图";
        AutomationProperties.SetName(cancelButton, "取消截图");
        panel.Children.Add(cancelButton);
        var sendButton = CreateButton("√", delegate { Finish(ScreenshotOutputKind.Image); }, isEnabled: canSendImage);
        sendButton.ToolTip = "图片发送";
        AutomationProperties.SetName(sendButton, "图片发送");
        panel.Children.Add(sendButton);
        var content = new StackPanel();
        content.Children.Add(panel);
        content.Children.Add(annotationColorPanel);
        // With Left/Top alignment, the Margin set later by PositionEditToolbar acts as an absolute
        // offset within root.
        var toolbar = CreateToolbar(content, HorizontalAlignment.Left, VerticalAlignment.Top, default);
        // Hidden until EnterEditing shows it.
        toolbar.Visibility = Visibility.Collapsed;
        return toolbar;
    }

    private static Border CreateToolbar(UIElement child, HorizontalAlignment horizontalAlignment, VerticalAlignment verticalAlignment, Thickness margin)
    {
        var toolbar = new Border
        {
            Child = child,
            HorizontalAlignment = horizontalAlignment,
            VerticalAlignment = verticalAlignment,
            Margin = margin,
            Padding = new Thickness(5),
            CornerRadius = new CornerRadius(9),
            Background = new SolidColorBrush(Color.FromArgb(242, 250, 251, 253)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(214, 220, 230)),
            BorderThickness = new Thickness(1),
            Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 3, Opacity = 0.25 }
        };
        return toolbar;
    }

    private static Button CreateButton(string text, RoutedEventHandler click, bool isPrimary = false, bool isEnabled = true)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = text.Length <= 2 ? 36 : 58,
            Height = 31,
            Margin = new Thickness(2),
            Padding = new Thickness(8, 0, 8, 0),
            FontSize = 12,
            IsEnabled = isEnabled,
            Foreground = isPrimary ? Brushes.White : new SolidColorBrush(Color.FromRgb(31, 41, 55)),
            Background = isPrimary ? new SolidColorBrush(Color.FromRgb(42, 108, 230)) : new SolidColorBrush(Color.FromRgb(245, 247, 250)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(210, 217, 228)),
            BorderThickness = new Thickness(1)
        };
        button.Click += click;
        return button;
    }

    private Button CreateToolButton(string text, AnnotationTool tool)
    {
        // Clicking the tool that is already active switches back to no tool.
        var button = CreateButton(text, delegate { SelectAnnotationTool(activeTool == tool ? AnnotationTool.None : tool); });
        toolButtons.Add(tool, button);
        return button;
    }

    private void SelectAnnotationTool(AnnotationTool tool)
    {
        activeTool = tool;
        foreach (var toolAndButton in toolButtons)
        {
            var isSelected = toolAndButton.Key == tool;
            var button = toolAndButton.Value;
            // Uses the same colours as a primary and a normal button from CreateButton, so the
            // selected tool looks like a primary button.
            button.Background = new SolidColorBrush(isSelected ? Color.FromRgb(42, 108, 230) : Color.FromRgb(245, 247, 250));
            button.Foreground = isSelected ? Brushes.White : new SolidColorBrush(Color.FromRgb(31, 41, 55));
            AutomationProperties.SetItemStatus(button, isSelected ? "已选中" : "未选中");
        }
        // Colour swatches appear only while a drawing tool is active.
        annotationColorPanel.Visibility = tool == AnnotationTool.None ? Visibility.Collapsed : Visibility.Visible;
        Cursor = tool == AnnotationTool.None ? Cursors.Arrow : Cursors.Cross;
        // Showing or hiding the colour row changes the toolbar height, so its position is
        // recomputed.
        if (editing)
        {
            PositionEditToolbar();
        }
    }

    private Button CreateColorButton(Color color, string name)
    {
        var swatch = new Border { Width = 15, Height = 15, CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(color) };
        // Each click makes a new brush. Shapes already drawn keep the brush they were given in
        // StartAnnotation.
        var button = CreateButton(string.Empty, delegate { activeBrush = new SolidColorBrush(color); });
        button.Content = swatch;
        button.MinWidth = 31;
        button.Padding = new Thickness(4);
        button.ToolTip = name;
        AutomationProperties.SetName(button, name);
        return button;
    }

    private static Border CreateSeparator() => new()
    {
        Width = 1,
        Height = 21,
        Margin = new Thickness(4, 7, 4, 7),
        Background = new SolidColorBrush(Color.FromRgb(218, 223, 231))
    };

    /// <summary>
    /// Outlines are transparent and not hit-testable, so they only frame an area and never block
    /// input.
    /// </summary>
    private static Border CreateOutline(double thickness, Color color) => new()
    {
        BorderBrush = new SolidColorBrush(color),
        BorderThickness = new Thickness(thickness),
        Background = Brushes.Transparent,
        IsHitTestVisible = false,
        Visibility = Visibility.Collapsed
    };

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape mirrors right-click: leave editing if editing, otherwise cancel.
        if (e.Key == Key.Escape)
        {
            if (editing) ResetSelection(); else Cancel();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && editing)
        {
            // Enter prefers sending an image and falls back to a file. If neither send is allowed,
            // Finish returns without closing.
            Finish(canSendImage ? ScreenshotOutputKind.Image : ScreenshotOutputKind.File);
            e.Handled = true;
        }
        else if (e.Key == Key.Z && editing && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            Undo();
            e.Handled = true;
        }
        else if (e.Key == Key.Y && editing && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            Redo();
            e.Handled = true;
        }
    }

    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses on toolbar buttons are left alone so the Button handles its own click.
        if (IsInteractiveControl(e.OriginalSource as DependencyObject))
        {
            return;
        }
        var point = Clamp(e.GetPosition(root));
        if (editing)
        {
            // Drawing starts only with a tool chosen and the press inside the selection; other
            // presses in editing mode do nothing.
            if (activeTool == AnnotationTool.None || !selectionDip.Contains(point))
            {
                return;
            }
            StartAnnotation(point);
        }
        else
        {
            selecting = true;
            dragStart = point;
            // Starts as a zero-size rectangle at the press point; OnMouseMove grows it.
            selectionDip = new Rect(point, point);
            hoverBorder.Visibility = Visibility.Collapsed;
            selectionBorder.Visibility = Visibility.Visible;
            UpdateSelectionVisual();
        }
        // Capturing the mouse keeps move and up events arriving even if the pointer leaves the
        // window mid-drag.
        CaptureMouse();
        e.Handled = true;
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        var point = Clamp(e.GetPosition(root));
        if (editing)
        {
            // A drag only draws while the left button is still down.
            if (activeAnnotation is not null && e.LeftButton == MouseButtonState.Pressed)
            {
                UpdateAnnotation(point);
            }
        }
        else if (selecting && e.LeftButton == MouseButtonState.Pressed)
        {
            selectionDip = Normalize(dragStart, point);
            UpdateSelectionVisual();
        }
        else
        {
            // With no button held, hovering keeps the highlighted window rectangle in step with
            // the pointer.
            var physicalPoint = ToPhysical(point);
            hoverPhysical = WindowRegionDetector.FindAt(physicalPoint, windowCandidates, System.Windows.Forms.Screen.FromPoint(physicalPoint).Bounds);
            UpdateHover(ToDip(hoverPhysical));
        }
    }

    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var point = Clamp(e.GetPosition(root));
        if (activeAnnotation is not null)
        {
            UpdateAnnotation(point);
            CompleteAnnotation();
            ReleaseMouseCapture();
            e.Handled = true;
            return;
        }
        if (!selecting)
        {
            return;
        }
        selecting = false;
        ReleaseMouseCapture();
        selectionDip = Normalize(dragStart, point);
        if (selectionDip.Width < MinimumSelectionSize || selectionDip.Height < MinimumSelectionSize)
        {
            // A drag below the minimum is treated as a click on the hovered window. For example, a
            // 2×2 DIP drag uses hoverPhysical, or a fresh lookup at the release point when its
            // width is 0.
            var candidate = hoverPhysical.Width > 0 ? hoverPhysical : WindowRegionDetector.FindAt(ToPhysical(point), windowCandidates, System.Windows.Forms.Screen.FromPoint(ToPhysical(point)).Bounds);
            selectionDip = ToDip(candidate);
        }
        // EnterEditing can still reject a region smaller than the minimum; the window then stays
        // in selection mode.
        EnterEditing();
        e.Handled = true;
    }

    private void SelectCurrentScreen()
    {
        // The pointer's monitor is found in physical pixels, then its bounds are mapped into DIPs.
        selectionDip = ToDip(System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).Bounds);
        EnterEditing();
    }

    private void EnterEditing()
    {
        // Clips the selection to root. With no overlap, it becomes Rect.Empty, whose width is
        // negative infinity, so the size check below rejects it.
        selectionDip.Intersect(new Rect(0, 0, root.ActualWidth, root.ActualHeight));
        if (selectionDip.Width < MinimumSelectionSize || selectionDip.Height < MinimumSelectionSize)
        {
            return;
        }
        editing = true;
        // Starts with no tool, so the first click inside the selection does not draw.
        SelectAnnotationTool(AnnotationTool.None);
        Cursor = Cursors.Arrow;
        hoverBorder.Visibility = Visibility.Collapsed;
        selectionBorder.Visibility = Visibility.Visible;
        modeToolbar.Visibility = Visibility.Collapsed;
        editToolbar.Visibility = Visibility.Visible;
        UpdateSelectionVisual();
        PositionEditToolbar();
    }

    private void ResetSelection()
    {
        // A shape still being dragged is not yet in the annotations stack, so it is removed from
        // the canvas separately.
        if (activeAnnotation is not null)
        {
            RemoveAnnotation(activeAnnotation);
        }
        activeAnnotation = null;
        // Only committed shapes are still on the canvas; those in the redo stack were already
        // removed by Undo.
        foreach (var annotation in annotations)
        {
            annotationCanvas.Children.Remove(annotation);
        }
        annotations.Clear();
        redoAnnotations.Clear();
        editing = false;
        selecting = false;
        SelectAnnotationTool(AnnotationTool.None);
        // PositionEditToolbar checks IsEmpty, so an empty rectangle also keeps the toolbar from
        // being placed.
        selectionDip = Rect.Empty;
        Cursor = Cursors.Cross;
        selectionBorder.Visibility = Visibility.Collapsed;
        sizeLabel.Visibility = Visibility.Collapsed;
        editToolbar.Visibility = Visibility.Collapsed;
        modeToolbar.Visibility = Visibility.Visible;
        // The hover outline reappears only on the next mouse move, because it is not redrawn here.
        ClearDim();
    }

    private void StartAnnotation(Point point)
    {
        annotationStart = point;
        // Every shape takes the current brush and a 3-wide stroke. Rectangle, ellipse and arrow
        // get their size or geometry in UpdateAnnotation, while the pen stroke starts with the
        // press point.
        activeAnnotation = activeTool switch
        {
            AnnotationTool.Rectangle => new System.Windows.Shapes.Rectangle { Stroke = activeBrush, StrokeThickness = 3, Fill = Brushes.Transparent },
            AnnotationTool.Ellipse => new System.Windows.Shapes.Ellipse { Stroke = activeBrush, StrokeThickness = 3, Fill = Brushes.Transparent },
            AnnotationTool.Arrow => new System.Windows.Shapes.Path { Stroke = activeBrush, StrokeThickness = 3, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round },
            AnnotationTool.Pen => new Polyline { Stroke = activeBrush, StrokeThickness = 3, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Points = new PointCollection { point } },
            _ => null
        };
        if (activeAnnotation is not null)
        {
            annotationCanvas.Children.Add(activeAnnotation);
        }
    }

    private void UpdateAnnotation(Point rawPoint)
    {
        if (activeAnnotation is null)
        {
            return;
        }
        // The pointer is clamped to the selection, so every shape stays inside the area that gets
        // cropped.
        var point = new Point(Math.Clamp(rawPoint.X, selectionDip.Left, selectionDip.Right), Math.Clamp(rawPoint.Y, selectionDip.Top, selectionDip.Bottom));
        if (activeAnnotation is Polyline pen)
        {
            pen.Points.Add(point);
        }
        else if (activeAnnotation is System.Windows.Shapes.Path arrow)
        {
            arrow.Data = CreateArrow(annotationStart, point);
        }
        else
        {
            // Normalising the corners gives a positive size however the drag runs, for example up
            // and to the left.
            var bounds = Normalize(annotationStart, point);
            Canvas.SetLeft(activeAnnotation, bounds.Left);
            Canvas.SetTop(activeAnnotation, bounds.Top);
            if (activeAnnotation is FrameworkElement element)
            {
                element.Width = bounds.Width;
                element.Height = bounds.Height;
            }
        }
    }

    private static Geometry CreateArrow(Point start, Point end)
    {
        // The vector runs from the tip back toward the start, and the two head lines start 14 back
        // and 7 to each side. For a start of (0,0) and an end of (100,0), the direction is (-1,0)
        // and the normal is (0,-1), so the heads go from (86,-7) and (86,7) to (100,0).
        var direction = start - end;
        // A press with no movement gives a zero vector, which cannot be normalised, so a leftward
        // direction is used and the head points right.
        if (direction.Length < 1) direction = new Vector(-1, 0);
        direction.Normalize();
        var normal = new Vector(-direction.Y, direction.X);
        var left = end + direction * 14 + normal * 7;
        var right = end + direction * 14 - normal * 7;
        var group = new GeometryGroup();
        group.Children.Add(new LineGeometry(start, end));
        group.Children.Add(new LineGeometry(left, end));
        group.Children.Add(new LineGeometry(right, end));
        return group;
    }

    private void CompleteAnnotation()
    {
        if (activeAnnotation is null)
        {
            return;
        }
        // Committing a new shape clears the redo history, as in a usual undo model.
        annotations.Push(activeAnnotation);
        redoAnnotations.Clear();
        activeAnnotation = null;
    }

    private void Undo()
    {
        // Undo takes the newest shape off the canvas and keeps it for Redo; with an empty stack it
        // does nothing.
        if (annotations.TryPop(out var annotation))
        {
            annotationCanvas.Children.Remove(annotation);
            redoAnnotations.Push(annotation);
        }
    }

    private void Redo()
    {
        if (redoAnnotations.TryPop(out var annotation))
        {
            annotationCanvas.Children.Add(annotation);
            annotations.Push(annotation);
        }
    }

    private void Finish(ScreenshotOutputKind output)
    {
        // Repeats the permission check, since Enter can reach here with a send that is not
        // allowed.
        if ((output == ScreenshotOutputKind.Image && !canSendImage) || (output == ScreenshotOutputKind.File && !canSendFile))
        {
            return;
        }
        try
        {
            var rendered = RenderEditedCapture();
            // The physical rectangle uses the same coordinate space as the rendered capture's
            // bounds, which is source.Bounds.
            var bounds = ToPhysical(selectionDip);
            var cropped = ScreenCaptureService.Crop(rendered, bounds, CancellationToken.None);
            result = new ScreenshotEditResult(cropped, output);
            // Setting DialogResult closes the dialog; Edit then returns this result.
            DialogResult = true;
        }
        catch (Exception exception)
        {
            // On failure the window stays open in editing mode, so the user can retry or cancel.
            System.Windows.MessageBox.Show(this, exception.Message, "生成截图失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private ScreenshotCaptureResult RenderEditedCapture()
    {
        // The current visibilities are saved and restored in finally, so the overlay is hidden
        // only while rendering.
        var dimVisibility = dimCanvas.Visibility;
        var chromeVisibility = chromeCanvas.Visibility;
        var toolbarVisibility = editToolbar.Visibility;
        dimCanvas.Visibility = Visibility.Collapsed;
        chromeCanvas.Visibility = Visibility.Collapsed;
        editToolbar.Visibility = Visibility.Collapsed;
        // Forces a layout pass so the collapsed layers are gone before Render draws root.
        root.UpdateLayout();
        try
        {
            // The DPI is chosen so that root's DIP size fills the capture's pixel size. For
            // example, 1920 physical pixels over 1280 DIPs gives 144 DPI, and 1280 DIPs at 144 DPI
            // is 1920 pixels. Math.Max(1, …) avoids dividing by zero before layout.
            var dpiX = 96.0 * source.Bounds.Width / Math.Max(1, root.ActualWidth);
            var dpiY = 96.0 * source.Bounds.Height / Math.Max(1, root.ActualHeight);
            var bitmap = new RenderTargetBitmap(source.Bounds.Width, source.Bounds.Height, dpiX, dpiY, PixelFormats.Pbgra32);
            bitmap.Render(root);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return new ScreenshotCaptureResult(source.Bounds, stream.ToArray());
        }
        finally
        {
            dimCanvas.Visibility = dimVisibility;
            chromeCanvas.Visibility = chromeVisibility;
            editToolbar.Visibility = toolbarVisibility;
        }
    }

    private void Cancel()
    {
        // Clearing result makes Edit return null.
        result = null;
        DialogResult = false;
    }

    private void UpdateHover(Rect bounds)
    {
        SetBounds(hoverBorder, bounds);
        // Window rectangles smaller than the minimum size are not outlined.
        hoverBorder.Visibility = bounds.Width >= MinimumSelectionSize && bounds.Height >= MinimumSelectionSize ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateSelectionVisual()
    {
        SetBounds(selectionBorder, selectionDip);
        var pixelBounds = ToPhysical(selectionDip);
        // The label shows the selection size in physical pixels, which is what the crop will
        // produce.
        sizeLabel.Text = $"{pixelBounds.Width} × {pixelBounds.Height}";
        sizeLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(sizeLabel, Math.Max(0, selectionDip.Left));
        // The label sits 3 DIP above the selection and is clamped at 0, so it overlaps the
        // selection when the selection touches the top edge.
        Canvas.SetTop(sizeLabel, Math.Max(0, selectionDip.Top - sizeLabel.DesiredSize.Height - 3));
        sizeLabel.Visibility = selectionDip.Width >= MinimumSelectionSize ? Visibility.Visible : Visibility.Collapsed;
        UpdateDim();
    }

    private void UpdateDim()
    {
        // The shade is rebuilt from scratch on every update instead of being adjusted.
        ClearDim();
        var bounds = new Rect(0, 0, root.ActualWidth, root.ActualHeight);
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }
        var brush = new SolidColorBrush(Color.FromArgb(105, 0, 0, 0));
        // The top and bottom bands span the full width, and the left and right bands span only the
        // selection's height. Together the four bands cover everything outside the selection
        // without overlapping.
        AddDim(new Rect(0, 0, bounds.Width, Math.Max(0, selectionDip.Top)), brush);
        AddDim(new Rect(0, selectionDip.Bottom, bounds.Width, Math.Max(0, bounds.Height - selectionDip.Bottom)), brush);
        AddDim(new Rect(0, selectionDip.Top, Math.Max(0, selectionDip.Left), selectionDip.Height), brush);
        AddDim(new Rect(selectionDip.Right, selectionDip.Top, Math.Max(0, bounds.Width - selectionDip.Right), selectionDip.Height), brush);
    }

    private void AddDim(Rect bounds, Brush brush)
    {
        // Bands with no area are skipped, for example when the selection touches a window edge.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }
        var element = new Border { Width = bounds.Width, Height = bounds.Height, Background = brush };
        Canvas.SetLeft(element, bounds.Left);
        Canvas.SetTop(element, bounds.Top);
        dimCanvas.Children.Add(element);
    }

    private void ClearDim() => dimCanvas.Children.Clear();

    private void PositionEditToolbar()
    {
        if (!editing || selectionDip.IsEmpty || editToolbar.Visibility != Visibility.Visible)
        {
            return;
        }
        // The child is measured directly, and padding and border are added, because the toolbar
        // may not have been laid out with its new content yet.
        editToolbar.Child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = editToolbar.Child.DesiredSize;
        var toolbarSize = new Size(size.Width + editToolbar.Padding.Left + editToolbar.Padding.Right + editToolbar.BorderThickness.Left + editToolbar.BorderThickness.Right, size.Height + editToolbar.Padding.Top + editToolbar.Padding.Bottom + editToolbar.BorderThickness.Top + editToolbar.BorderThickness.Bottom);
        // Right-aligns the toolbar with the selection and keeps it 6 DIP inside the window.
        // Math.Max keeps the upper bound at least 6 when the toolbar is wider than root.
        var left = Math.Clamp(selectionDip.Right - toolbarSize.Width, 6, Math.Max(6, root.ActualWidth - toolbarSize.Width - 6));
        var belowTop = selectionDip.Bottom + 8;
        // The toolbar goes below the selection if it fits, otherwise above it, but never closer
        // than 6 DIP to the top.
        var top = belowTop + toolbarSize.Height <= root.ActualHeight - 6 ? belowTop : Math.Max(6, selectionDip.Top - toolbarSize.Height - 8);
        editToolbar.Margin = new Thickness(left, top, 0, 0);
    }

    private Rectangle ToPhysical(Rect bounds)
    {
        // With 3840 physical pixels over 1920 DIPs the scale is 2. A left edge of 10.3 floors to
        // 20, and a right edge of 50.2 ceils to 101, so partly covered pixels are included. The
        // result is offset by the capture origin and clipped to source.Bounds.
        var scaleX = source.Bounds.Width / Math.Max(1, root.ActualWidth);
        var scaleY = source.Bounds.Height / Math.Max(1, root.ActualHeight);
        var left = source.Bounds.Left + (int)Math.Floor(bounds.Left * scaleX);
        var top = source.Bounds.Top + (int)Math.Floor(bounds.Top * scaleY);
        var right = source.Bounds.Left + (int)Math.Ceiling(bounds.Right * scaleX);
        var bottom = source.Bounds.Top + (int)Math.Ceiling(bounds.Bottom * scaleY);
        return Rectangle.Intersect(source.Bounds, Rectangle.FromLTRB(left, top, right, bottom));
    }

    private DrawingPoint ToPhysical(Point point)
    {
        var scaleX = source.Bounds.Width / Math.Max(1, root.ActualWidth);
        var scaleY = source.Bounds.Height / Math.Max(1, root.ActualHeight);
        // A single point is rounded instead of floored or ceiled, since it has no area to cover.
        return new DrawingPoint(source.Bounds.Left + (int)Math.Round(point.X * scaleX), source.Bounds.Top + (int)Math.Round(point.Y * scaleY));
    }

    private Rect ToDip(Rectangle bounds)
    {
        // The inverse of ToPhysical: the rectangle is shifted to the capture origin, then scaled
        // from pixels to DIPs.
        var scaleX = root.ActualWidth / Math.Max(1, source.Bounds.Width);
        var scaleY = root.ActualHeight / Math.Max(1, source.Bounds.Height);
        return new Rect((bounds.Left - source.Bounds.Left) * scaleX, (bounds.Top - source.Bounds.Top) * scaleY, bounds.Width * scaleX, bounds.Height * scaleY);
    }

    /// <summary>
    /// Keeps pointer positions inside root, so a captured drag that leaves the window still yields
    /// valid coordinates.
    /// </summary>
    private Point Clamp(Point point) => new(Math.Clamp(point.X, 0, root.ActualWidth), Math.Clamp(point.Y, 0, root.ActualHeight));

    private static Rect Normalize(Point first, Point second) => new(Math.Min(first.X, second.X), Math.Min(first.Y, second.Y), Math.Abs(first.X - second.X), Math.Abs(first.Y - second.Y));

    private static void SetBounds(FrameworkElement element, Rect bounds)
    {
        Canvas.SetLeft(element, bounds.Left);
        Canvas.SetTop(element, bounds.Top);
        // Clamped at 0 because Rect.Empty reports a negative-infinity size, and a negative Width
        // is not allowed.
        element.Width = Math.Max(0, bounds.Width);
        element.Height = Math.Max(0, bounds.Height);
    }

    /// <summary>
    /// Walks up the visual tree from the pressed element, so a press on a colour swatch inside a
    /// Button also counts.
    /// </summary>
    private static bool IsInteractiveControl(DependencyObject? source)
    {
        for (var current = source; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is System.Windows.Controls.Button)
            {
                return true;
            }
        }
        return false;
    }

    private void RemoveAnnotation(UIElement annotation) => annotationCanvas.Children.Remove(annotation);

    private static BitmapSource Decode(byte[] png)
    {
        // OnLoad decodes the whole image during EndInit, so the stream can be disposed when the
        // method returns. Freeze makes the bitmap immutable.
        using var stream = new MemoryStream(png, writable: false);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private enum AnnotationTool
    {
        /// <summary>
        /// None means a press inside the selection draws nothing.
        /// </summary>
        None,
        Rectangle,
        Ellipse,
        Arrow,
        Pen
    }
}
