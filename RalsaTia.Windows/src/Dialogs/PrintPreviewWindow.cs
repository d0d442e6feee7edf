/*
 * A preview window that lays out every page of a DocumentPaginator in one scrollable column. Each
 * page's visual sits inside a PageHost within a white shadowed card, followed by a page label. A
 * single ScaleTransform, applied as the LayoutTransform of the column, provides the zoom. The
 * toolbar buttons and Ctrl+mouse wheel both change it through SetZoom, which clamps the value and
 * updates the percentage text. Export and print are delegated to the callbacks passed in.
 * FluentExtensions.With runs an action on an object and returns that object, so controls can be
 * set up inline.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using RalsaTia.Controls;

namespace RalsaTia.Dialogs;

/// <summary>Echte Seitenansicht über dem WYSIWYG-Paginator, mit Zoom, PDF-Export und dem Druckdialog.</summary>
public sealed class PrintPreviewWindow : NeonWindow
{
    /// <summary>
    /// Shared by every zoom path. It starts at 0.8, matching the SetZoom(0.8) call at the end of
    /// the constructor.
    /// </summary>
    private readonly ScaleTransform _scale = new(0.8, 0.8);
    private readonly TextBlock _zoomText = new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        Width = 50,
        TextAlignment = TextAlignment.Center
    };

    public PrintPreviewWindow(DocumentPaginator paginator, Action print, Action exportPdf)
    {
        Title = "Seitenansicht";
        SizeToContent = SizeToContent.Manual;
        var work = SystemParameters.WorkArea;
        Width = Math.Min(1200, work.Width * 0.9);
        Height = work.Height * 0.9;

        // The page count is computed up front so that PageCount is complete before the loop reads
        // it.
        paginator.ComputePageCount();
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(20) };
        for (var i = 0; i < paginator.PageCount; i++)
        {
            var page = paginator.GetPage(i);
            var host = new PageHost(page.Visual, page.Size);
            var card = new Border
            {
                Background = Brushes.White,
                Child = host,
                Margin = new Thickness(0, 0, 0, 18),
                Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.55 }
            };
            stack.Children.Add(card);
            var label = new TextBlock
            {
                Text = $"Seite {i + 1} von {paginator.PageCount}",
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, -12, 0, 18),
                FontSize = 11
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
            stack.Children.Add(label);
        }
        // A LayoutTransform is used rather than a RenderTransform, so the scaled size feeds into
        // layout and the scroll extent grows and shrinks with the zoom.
        var canvas = new Border { Child = stack, LayoutTransform = _scale };
        var scroll = new ScrollViewer
        {
            Content = canvas,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        scroll.SetResourceReference(Control.BackgroundProperty, "CanvasBrush");
        // Only Ctrl alone turns the wheel into zoom; otherwise the ScrollViewer scrolls normally.
        // Marking the event handled stops it from also scrolling. Each notch scales by 1.1, for
        // example 0.8 to 0.88.
        scroll.PreviewMouseWheel += (_, e) =>
        {
            if (Keyboard.Modifiers != ModifierKeys.Control)
            {
                return;
            }

            e.Handled = true;
            SetZoom(_scale.ScaleX * (e.Delta > 0 ? 1.1 : 1 / 1.1));
        };

        var toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 10), LastChildFill = false };
        var info = new TextBlock { Text = $"{paginator.PageCount} Seite(n)", VerticalAlignment = VerticalAlignment.Center };
        info.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        toolbar.Children.Add(info);

        var tools = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(tools, Dock.Right);
        // The buttons step by a factor of 1.2, for example 0.8 / 1.2 ≈ 0.67, shown as "67 %".
        tools.Children.Add(new IconButton { Glyph = "\uE71F", ToolTip = "Verkleinern" }.With(b 
            => b.Click += (_, _) => SetZoom(_scale.ScaleX / 1.2)));
        tools.Children.Add(_zoomText);
        tools.Children.Add(new IconButton { Glyph = "\uE8A3", ToolTip = "Vergrößern" }.With(b 
            => b.Click += (_, _) => SetZoom(_scale.ScaleX * 1.2)));
        var pdf = new Button { Content = "Als PDF …", Margin = new Thickness(14, 0, 0, 0) };
        pdf.Click += (_, _) => exportPdf();
        tools.Children.Add(pdf);
        var printBtn = new Button { Content = "Drucken …", Margin = new Thickness(8, 0, 0, 0) };
        printBtn.SetResourceReference(StyleProperty, "PrimaryButton");
        printBtn.Click += (_, _) =>
        {
            // The preview is closed before the print callback runs.
            Close();
            print();
        };
        tools.Children.Add(printBtn);
        toolbar.Children.Add(tools);

        var content = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        content.Children.Add(toolbar);
        content.Children.Add(scroll);
        Content = content;
        SetZoom(0.8);
    }

    private void SetZoom(double z)
    {
        // The zoom is limited to 20–300 %. For example, 3.0 * 1.2 = 3.6 is clamped to 3.0 and
        // shown as "300 %".
        z = Math.Clamp(z, 0.2, 3.0);
        _scale.ScaleX = _scale.ScaleY = z;
        _zoomText.Text = $"{z * 100:0} %";
    }

    /// <summary>Hostet den WYSIWYG-Seitenvisual maßstabsgetreu (DIPs) mitten im Layout-/Render-Baum.</summary>
    private sealed class PageHost : FrameworkElement
    {
        private readonly Visual _visual;
        private readonly Size _size;

        /// <summary>
        /// Hosts exactly one visual. MeasureOverride and ArrangeOverride report the page's own size
        /// in DIPs whatever space is offered, so each card matches the page and only the outer
        /// transform scales it.
        /// </summary>
        public PageHost(Visual visual, Size size)
        {
            _visual = visual;
            _size = size;
            // Ein Visual kann nur einen Elternteil haben — aus dem bisherigen Container lösen.
            if (VisualTreeHelper.GetParent(visual) is ContainerVisual oldParent)
            {
                oldParent.Children.Remove(visual);
            }
            // Registers the visual as this element's logical child in the visual tree.
            // GetVisualChild returns it for any index because the count is fixed at 1.
            AddVisualChild(visual);
        }

        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => _visual;
        protected override Size MeasureOverride(Size availableSize) => _size;
        protected override Size ArrangeOverride(Size finalSize) => _size;
    }
}

internal static class FluentExtensions
{
    public static T With<T>(this T obj, Action<T> action)
    {
        action(obj);
        return obj;
    }
}
