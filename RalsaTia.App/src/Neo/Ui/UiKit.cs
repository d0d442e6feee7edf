/*
 * Static factories that build Avalonia toolbar buttons, text blocks and list rows, tagging each
 * one with a style class ("tool", "primary", "ghost", "row", "mute") that the theme can target.
 * IconLabel builds the content for both Tool and Toggle. Each button factory connects Click to a
 * parameterless callback. Tool and Toggle also use the same tip text for the tooltip and the
 * automation name. HScroll wraps a control so that a vertical mouse wheel scrolls it sideways. The
 * class keeps no state, and every call builds new controls.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Neo.Ui
{
    /// <summary>Helfer für den NEO-Look (Symbole, Schaltflächen, Zeilen).</summary>
    public static class UiKit
    {
        /// <summary>
        /// Square icon: width and height both take size, which defaults to 18.
        /// </summary>
        public static MaterialIcon Icon(MaterialIconKind kind, double size = 18)
            => new() { Kind = kind, Width = size, Height = size };

        /// <summary>Symbol mit Beschriftung – waagrecht oder senkrecht (Symbolleisten-Schaltfläche).</summary>
        public static Control IconLabel(MaterialIconKind kind, string label,
                                        double size = 18, bool vertical = false)
        {
            // A null or empty label returns the bare icon without a panel, so unlabeled tools hold
            // only the icon.
            if (string.IsNullOrEmpty(label)) return Icon(kind, size);
            // The vertical layout puts the caption under the icon, with 2 units of spacing and an
            // 11-point font. The horizontal layout uses 7 units of spacing and a 13-point font.
            var panel = new StackPanel
            {
                Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal,
                Spacing = vertical ? 2 : 7,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            panel.Children.Add(Icon(kind, size));
            var tb = new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = vertical ? 11 : 13,
            };
            // Only the vertical layout centers the caption under the icon. In the horizontal
            // layout the text simply follows the icon.
            if (vertical)
                tb.HorizontalAlignment = HorizontalAlignment.Center;
            panel.Children.Add(tb);
            return panel;
        }

        /// <summary>Symbolleisten-Schaltfläche mit Symbol (und wahlweise senkrechter Beschriftung).</summary>
        public static Button Tool(MaterialIconKind kind, string tip, Action onClick,
                                  string? label = null, bool vertical = false)
        {
            // Vertical buttons use a 20-unit icon, while horizontal and unlabeled buttons use 18.
            var b = new Button
            {
                Content = IconLabel(kind, label, vertical ? 20 : 18, vertical),
            };
            b.Classes.Add("tool");
            ToolTip.SetTip(b, tip);
            // The automation name reuses the tip, so an icon-only button still has an accessible
            // name.
            AutomationProperties.SetName(b, tip);
            // The event arguments are discarded, so the callback cannot tell who raised the click.
            b.Click += (_, _) => onClick();
            return b;
        }

        /// <summary>Umschaltknopf mit Symbol (z. B. Absatzmarken).</summary>
        public static ToggleButton Toggle(MaterialIconKind kind, string tip, Action onClick,
                                          string? label = null)
        {
            var t = new ToggleButton
            {
                Content = IconLabel(kind, label),
            };
            t.Classes.Add("tool");
            ToolTip.SetTip(t, tip);
            AutomationProperties.SetName(t, tip);
            // Click is raised after the ToggleButton has switched IsChecked, so a callback that
            // reads the returned button sees the new state.
            t.Click += (_, _) => onClick();
            return t;
        }

        /// <summary>Symbolleisten-Schaltfläche mit Text (für das Formatvorlagenfeld u. Ä.).</summary>
        public static Button TextTool(string text, string tip, Action onClick,
                                      double fontSize = 13, FontWeight? weight = null)
        {
            // A null weight falls back to Normal. Unlike Tool and Toggle, this factory sets no
            // AutomationProperties name.
            var b = new Button
            {
                Content = new TextBlock
                {
                    Text = text,
                    FontSize = fontSize,
                    FontWeight = weight ?? FontWeight.Normal,
                },
            };
            b.Classes.Add("tool");
            ToolTip.SetTip(b, tip);
            b.Click += (_, _) => onClick();
            return b;
        }

        /// <summary>Senkrechte Trennlinie zwischen Schaltflächengruppen.</summary>
        public static Control VSep()
        {
            var sep = new Border
            {
                Width = 1,
                Height = 24,
                Margin = new Thickness(6, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Binding to the "Line" resource observable lets the separator color follow the
            // resource when theme resources change, instead of fixing a brush once.
            sep.Bind(Border.BackgroundProperty, sep.GetResourceObservable("Line"));
            return sep;
        }

        /// <summary>
        /// cls may hold several space-separated class names, and repeated spaces are ignored, so
        /// "mute  small" adds "mute" and "small". A null size keeps the inherited font size.
        /// </summary>
        public static TextBlock Text(string text, string? cls = null, double? size = null,
                                     TextWrapping wrap = TextWrapping.NoWrap)
        {
            var t = new TextBlock { Text = text, TextWrapping = wrap, VerticalAlignment = VerticalAlignment.Center };
            if (cls is not null)
                foreach (var c in cls.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    t.Classes.Add(c);
            if (size is { } s) t.FontSize = s;
            return t;
        }

        /// <summary>
        /// Primary and Ghost differ only in the style class they add.
        /// </summary>
        public static Button Primary(string text, Action onClick)
        {
            var b = new Button { Content = text };
            b.Classes.Add("primary");
            b.Click += (_, _) => onClick();
            return b;
        }

        public static Button Ghost(string text, Action onClick)
        {
            var b = new Button { Content = text };
            b.Classes.Add("ghost");
            b.Click += (_, _) => onClick();
            return b;
        }

        /// <summary>Zeile für eine Seitenleistenliste (Symbol + Titel + Untertitel).</summary>
        public static Button Row(MaterialIconKind kind, string title, string? subtitle, Action onClick)
        {
            // The Auto column fits the icon, and the star column gives the text all remaining
            // width so that long titles get trimmed.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            var icon = Icon(kind, 20);
            icon.Margin = new Thickness(0, 0, 12, 0);
            icon.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(icon);

            var stack = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 14,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // Without a subtitle the stack holds only the title, which is then centered vertically
            // on its own.
            if (!string.IsNullOrEmpty(subtitle))
            {
                var sub = new TextBlock
                {
                    Text = subtitle,
                    FontSize = 11.5,
                };
                sub.Classes.Add("mute");
                // The subtitle is trimmed by path segments, while the title is trimmed by
                // characters.
                sub.TextTrimming = TextTrimming.PathSegmentEllipsis;
                stack.Children.Add(sub);
            }

            Grid.SetColumn(stack, 1);
            grid.Children.Add(stack);

            var b = new Button { Content = grid };
            b.Classes.Add("row");
            b.Click += (_, _) => onClick();
            return b;
        }

        /// <summary>Waagrecht scrollender Container (Symbolleisten/Registerleiste in schmalen Fenstern).</summary>
        public static ScrollViewer HScroll(Control content)
        {
            // A hidden horizontal bar still allows scrolling without showing a bar. A disabled
            // vertical bar limits the content to the viewport height.
            var sv = new ScrollViewer
            {
                Content = content,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            };
            // Senkrechtes Mausrad scrollt den Inhalt waagrecht.
            sv.PointerWheelChanged += (_, e) =>
            {
                // Devices that already report a horizontal delta keep the default scrolling.
                if (e.Delta.X != 0) return;
                // Each wheel unit moves 60. Wheel down (Delta.Y -1) turns offset 100 into 160,
                // wheel up moves left and stops at 0, and the vertical offset stays 0.
                sv.Offset = new Vector(
                    Math.Max(0, sv.Offset.X - e.Delta.Y * 60), 0);
                // Marking the event handled stops it from reaching enclosing scroll containers.
                e.Handled = true;
            };
            return sv;
        }
    }
}
