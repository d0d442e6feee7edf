using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.TextInput;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Material.Icons;
using Material.Icons.Avalonia;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Neo.Ui;

/// <summary>
/// Zentraler Dialog- und Toast-Layer der App. Die Hülle gibt es genau einmal —
/// 12px Ecken, 1px LineBright, Titel als h2, der Standardknopf Akzent.
/// <para>Verhalten je Dialog: Fokus in die erste Eingabe (sonst in den Standardknopf),
/// Esc = Abbrechen, Enter = Standard (nicht in mehrzeiligen Eingaben), Klick auf den
/// Scrim = Abbrechen.</para>
/// </summary>
public sealed class DialogHost : Panel
{
	/// <summary>Die eine App-Instanz (gesetzt beim Anhängen).</summary>
	public static DialogHost? Instance { get; private set; }

	/// <summary>Schmale Oberflächen (Phone-Klang) bekommen Dialoge als flache
	/// BottomSheets statt schwebender Mitteltafeln.</summary>
	public bool IsNarrow => Bounds.Width > 0 && Bounds.Width < 640;

	private readonly List<Open> _open = new();
	private Border? _toast;
	private DispatcherTimer? _toastTimer;

	public bool HasOpenDialog => _open.Count > 0;

	public DialogHost()
	{
		IsHitTestVisible = true;
		ClipToBounds = true;
	}

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		// The most recently attached host becomes Instance.
		Instance = this;
	}

	/// <summary>Esc-Weg über die Oberste Stufe (Shell-Aufruf).</summary>
	public bool CancelTop()
	{
		if (_open.Count == 0) return false;
		// The last entry is the most recently opened dialog, so Esc always acts on the topmost
		// one.
		_open[^1].Cancel();
		return true;
	}

	/// <summary>Standardknopf über die Oberste Stufe (Shell-Aufruf bei Enter im Shell-
	/// Fokus). <c>false</c>, wenn der Dialog keinen Standardknopf deklariert hat.</summary>
	public bool AcceptTop()
	{
		// Dialogs opened with defaultButton −1 have no Accept, so this returns false and the
		// caller keeps the Enter key.
		if (_open.Count == 0 || _open[^1].Accept is not { } accept) return false;
		accept();
		return true;
	}

	/// <summary>
	/// Öffnet einen Dialog mit frei gebautem Inhalt. Liefert den geklickten Knopf
	/// (0-basiert) oder −1 bei Abbruch (Esc / Scrim-Klick / <paramref name="cancelButton"/>-
	/// Knopf). <paramref name="validate"/> hält den Dialog offen, solange sie
	/// <c>false</c> liefert.
	/// <paramref name="defaultButton"/> = −1 deaktiviert Enter; der Inhalt bleibt scrollbar.
	/// </summary>
	public Task<int> ShowAsync(string title, Control body, IReadOnlyList<string> buttons,
		int defaultButton = 0, int cancelButton = -1, Func<int, bool>? validate = null,
		MaterialIconKind? icon = null, double maxWidth = 520, bool fill = false)
	{
		var tcs = new TaskCompletionSource<int>();
		Open? entry = null;
		var previousFocus = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
		void Close(int result)
		{
			// Once the entry is gone this returns without effect, so a second Esc, scrim click or
			// button click cannot remove the layer twice or change the result.
			if (entry is null || !_open.Contains(entry)) return;
			// Validation runs only for button indices. A cancel result of −1 always closes, even
			// when validate would refuse.
			if (result >= 0 && validate is not null && !validate(result)) return; // Dialog bleibt offen.
			_open.Remove(entry);
			Children.Remove(entry.Layer);
			// The host stops catching input only when the last open dialog closes.
			if (_open.Count == 0) IsHitTestVisible = false;
			// Fokus zurück dahin, wo er vor dem Dialog war — nur, falls der alte Fokus
			// noch im Visual-Tree sitzt. Vor dem Ergebnis, damit der wartende Befehl den
			// Fokus danach selbst setzen kann.
			if (previousFocus is InputElement ie && TopLevel.GetTopLevel(ie) is not null)
				ie.Focus();
			tcs.TrySetResult(result);
		}

		// Hülle — im Phone-Klang Bottom-Sheet (flach, nur oben gerundet, mit Griff),
		// sonst schwebende Mitteltafel.
		bool narrow = IsNarrow;
		// narrow is read once when the dialog opens, so a dialog keeps its shape if the window is
		// resized later. Before the first layout Bounds.Width is 0, and that counts as wide.
		var frame = new Border
		{
			CornerRadius = narrow ? new CornerRadius(16, 16, 0, 0) : new CornerRadius(12),
			BorderThickness = narrow ? new Thickness(0, 1, 0, 0) : new Thickness(1),
			Padding = new Thickness(narrow ? 18 : 22, narrow ? 16 : 18, narrow ? 18 : 22, narrow ? 14 : 18),
			MaxWidth = narrow ? double.PositiveInfinity : maxWidth,
			HorizontalAlignment = narrow ? HorizontalAlignment.Stretch : HorizontalAlignment.Center,
			VerticalAlignment = narrow ? VerticalAlignment.Bottom : VerticalAlignment.Center,
			Margin = narrow ? new Thickness(0) : new Thickness(24),
			BoxShadow = BoxShadows.Parse("0 12 40 0 #A0000000")
		};
		if (fill && !narrow)
		{
			// Breite fordernde Dialoge: Width statt MaxWidth, sonst schrumpft die Tafel
			// auf die Inhaltsbreite zurück.
			frame.Width = maxWidth;
		}
		frame.Bind(Border.BackgroundProperty, frame.GetResourceObservable("Bg1"));
		frame.Bind(Border.BorderBrushProperty, frame.GetResourceObservable("LineBright"));

		var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
		var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 0, 0, 12) };
		if (narrow)
		{
			// Griff oben (Sheet-Konvention) — rein visueller Sheet-Hinweis.
			var grip = new Border { Width = 36, Height = 4, CornerRadius = new CornerRadius(2),
				HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, -6, 0, 10) };
			grip.Bind(Border.BackgroundProperty, grip.GetResourceObservable("LineBright"));
			// Der Header liegt unter dem Griff.
			var sheet = new StackPanel();
			sheet.Children.Add(grip);
			sheet.Children.Add(header);
			grid.Children.Add(sheet);
		}
		else grid.Children.Add(header);
		if (icon is { } iconKind)
		{
			var icn = UiKit.Icon(iconKind, 22);
			// Alert and AlertCircle use the Warning brush; every other icon uses Accent.
			icn.Bind(MaterialIcon.ForegroundProperty,
				icn.GetResourceObservable(iconKind is MaterialIconKind.AlertCircle or MaterialIconKind.Alert
					? "Warning" : "Accent"));
			header.Children.Add(icn);
		}
		header.Children.Add(new TextBlock { Text = title, Classes = { "h2" }, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });

		var scroll = new ScrollViewer
		{
			Content = body,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto
		};
		Grid.SetRow(scroll, 1);
		grid.Children.Add(scroll);

		var buttonRow = new StackPanel
		{
			Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
			Spacing = 8, Margin = new Thickness(0, 16, 0, 0)
		};
		Grid.SetRow(buttonRow, 2);
		for (int i = 0; i < buttons.Count; i++)
		{
			int index = i;
			var label = buttons[i];
			// Knopf mit Label; der Standardknopf Akzent, der Rest ist ein Ghost.
			var b = new Button { Content = label, MinWidth = 92, HorizontalContentAlignment = HorizontalAlignment.Center };
			// Only the defaultButton index gets primary. With −1 every button is a ghost.
			b.Classes.Add(i == defaultButton ? "primary" : "ghost");
			b.Click += (_, _) => Close(index);
			buttonRow.Children.Add(b);
		}
		// Ein Dialog ohne Knöpfe lässt die Fußzeile weg — eine leere StackPanel fängt
		// sonst trotzdem Klicks auf und blockiert, was darunter liegt.
		if (buttons.Count > 0) grid.Children.Add(buttonRow);
		frame.Child = grid;

		// Scrim + zentrierte Tafel; Klick auf den Scrim = Abbrechen. Scrim-Farbe
		// resourcenbasiert.
		var scrim = new Border { Opacity = 1 };
		scrim.Bind(Border.BackgroundProperty, scrim.GetResourceObservable("Scrim"));
		// Handled so the press does not reach anything under the scrim.
		scrim.PointerPressed += (_, e) => { Close(cancelButton); e.Handled = true; };

		var layer = new Panel();
		layer.Children.Add(scrim);
		layer.Children.Add(frame);
		// Registered as tunnel so the layer sees Esc and Enter before the focused control inside
		// the dialog handles them.
		layer.AddHandler(InputElement.KeyDownEvent, (_, e) =>
		{
			// Abbrechen: Esc.
			if (e.Key == Key.Escape)
			{
				Close(cancelButton); e.Handled = true;
			}
			// Akzeptieren: Enter. In einer mehrzeiligen Eingabe ist Enter ein
			// Umbruch — dort bleibt er der Eingabe vorbehalten.
			else if (e.Key == Key.Enter && defaultButton >= 0
				&& e.Source is not TextBox { AcceptsReturn: true })
			{
				Close(defaultButton); e.Handled = true;
			}
		}, RoutingStrategies.Tunnel);

		entry = new Open { Layer = layer, Cancel = () => Close(cancelButton),
			Accept = defaultButton >= 0 ? () => Close(defaultButton) : null };
		_open.Add(entry);
		Children.Add(layer);
		IsHitTestVisible = true;

		// Fokus: erste Eingabe im Dialog, sonst Standardknopf.
		Dispatcher.UIThread.Post(() =>
		{
			// Liegt die erste Eingabe unter einem Vorfahren mit der Klasse noautofocus,
			// bekommt sie den Fokus nicht automatisch.
			var first = FindFirst<TextBox>(body);
			// This runs deferred at Background priority, after the layer has been added. The walk
			// goes from the found TextBox up to body only; a noautofocus class outside body has no
			// effect.
			for (Visual? p = first; p is not null && !ReferenceEquals(p, body); p = p.GetVisualParent())
				if (p is StyledElement sp && sp.Classes.Contains("noautofocus")) { first = null; break; }
			// SelectAll so typing replaces the initial text.
			if (first is not null) { first.Focus(); first.SelectAll(); }
			else if (defaultButton >= 0 && defaultButton < buttonRow.Children.Count)
				buttonRow.Children[defaultButton].Focus();
		}, DispatcherPriority.Background);

		return tcs.Task;
	}

	private static T? FindFirst<T>(Control root) where T : Control
	{
		// Depth-first, first match in child order. Hidden or disabled TextBoxes are skipped, and
		// only Panel, Decorator and ContentControl children are searched.
		if (root is T t && t.IsEffectivelyVisible && t.IsEnabled) return t;
		if (root is Panel pnl)
			foreach (var child in pnl.Children)
				if (child is Control c && FindFirst<T>(c) is { } ft) return ft;
		if (root is Decorator dec && dec.Child is { } dc) return FindFirst<T>(dc);
		if (root is ContentControl cc && cc.Content is Control cont) return FindFirst<T>(cont);
		return null;
	}

	private sealed class Open
	{
		public required Control Layer { get; init; }
		public required Action Cancel { get; init; }
		public Action? Accept { get; init; }
	}

	// --- Fertige Dialog-Formen ---

	/// <summary>Meldung mit Symbol je Art. Liefert den Knopfindex.</summary>
	public Task<int> MessageAsync(string title, string text, DialogKind kind = DialogKind.Info, params string[] buttons)
	{
		// Without buttons the message gets a single OK, which also serves as cancel.
		if (buttons.Length == 0) buttons = new[] { "OK" };
		var body = new SelectableTextBlock
		{
			Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 14, LineHeight = 21
		};
		body.Bind(TextBlock.ForegroundProperty, body.GetResourceObservable("TextDim"));
		MaterialIconKind icon = kind switch
		{
			DialogKind.Question => MaterialIconKind.Help,
			DialogKind.Warning => MaterialIconKind.Alert,
			DialogKind.Error => MaterialIconKind.AlertCircle,
			_ => MaterialIconKind.Information
		};
		// With a single button, Esc and scrim click return 0 just like the button. With several
		// buttons they return −1, which ConfirmAsync counts as no.
		return ShowAsync(title, body, buttons, defaultButton: 0,
			cancelButton: buttons.Length == 1 ? 0 : -1, null, icon);
	}

	/// <summary>Ja/Nein-Rückfrage; <c>true</c> bei Zustimmung.</summary>
	public async Task<bool> ConfirmAsync(string title, string text, string yes = "Ja", string no = "Nein")
		=> await MessageAsync(title, text, DialogKind.Question, yes, no) == 0;

	/// <summary>
	/// Freitext-Eingabe (Ersatz für <c>Microsoft.VisualBasic.Interaction.InputBox</c>).
	/// Enter übernimmt (nicht in mehrzeiligen Eingaben), Esc bricht ab (liefert
	/// <c>null</c>). <paramref name="validate"/> liefert eine Fehlermeldung oder
	/// <c>null</c> bei gültiger Eingabe.
	/// </summary>
	public async Task<string?> InputAsync(string title, string prompt, string initial = "",
		Func<string, string?>? validate = null, bool multiline = false,
		string okText = "OK", string? watermark = null, bool numeric = false)
	{
		var stack = new StackPanel { Spacing = 8 };
		stack.Children.Add(new TextBlock { Text = prompt, Classes = { "dim" }, TextWrapping = TextWrapping.Wrap });
		var box = new TextBox
		{
			Text = initial, AcceptsReturn = multiline,
			TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
			MinHeight = multiline ? 110 : 36, Watermark = watermark
		};
		if (numeric)
			TextInputOptions.SetContentType(box, TextInputContentType.Number);
		stack.Children.Add(box);
		var error = new TextBlock { IsVisible = false,
			TextWrapping = TextWrapping.Wrap, FontSize = 12.5 };
		error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("Danger"));
		stack.Children.Add(error);
		var labels = new[] { okText, "Abbrechen" };
		// Cancel is button 1. validate runs only for OK; while it returns a message, that message
		// is shown and the dialog stays open.
		var result = await ShowAsync(title, stack, labels, defaultButton: 0, cancelButton: 1, i =>
		{
			if (i != 0 || validate is null) return true;
			var err = validate(box.Text ?? "");
			error.Text = err ?? ""; error.IsVisible = err is not null;
			return err is null;
		});
		// OK gives the text, never null even when empty. Every other result gives null.
		return result == 0 ? box.Text ?? "" : null;
	}

	/// <summary>
	/// Auswahl aus einer Menge von Aktionen; liefert den Index der gewählten oder
	/// −1 bei Abbruch. Jede Aktion ist eine Zeile.
	/// </summary>
	public async Task<int> ChooseAsync(string title, IReadOnlyList<(MaterialIconKind Icon, string Label, string Sub)> items)
	{
		var list = new StackPanel { Spacing = 2 };
		int chosen = -1; Action? close = null;
		for (int i = 0; i < items.Count; i++)
		{
			int index = i;
			list.Children.Add(UiKit.Row(items[i].Icon, items[i].Label, items[i].Sub, () =>
			{
				chosen = index; close?.Invoke();
			}));
		}
		// No buttons and defaultButton −1, so Enter does nothing. Esc or a scrim click closes with
		// −1, and chosen stays −1.
		var t = ShowAsync(title, list, Array.Empty<string>(), defaultButton: -1);
		// Assigned after ShowAsync because a row cannot be clicked before the dialog exists.
		// CancelTop closes the topmost dialog with the cancel result, but chosen already holds the
		// row index, so the await returns it.
		close = () => CancelTop();
		await t;
		return chosen;
	}

	/// <summary>
	/// Unaufdringlicher Toast: verschwindet nach wenigen Sekunden, nimmt keine
	/// Klicks an.
	/// </summary>
	public void Toast(string text, double seconds = 3.2)
	{
		if (_toast is not null) Children.Remove(_toast);
		_toast = new Border
		{
			CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 10),
			Margin = new Thickness(16, 0, 16, 72),
			HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
			BorderThickness = new Thickness(1), MaxWidth = 560, IsHitTestVisible = false,
			Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13.5 },
			BoxShadow = BoxShadows.Parse("0 6 24 0 #90000000")
		};
		_toast.Bind(Border.BackgroundProperty, _toast.GetResourceObservable("Bg3"));
		_toast.Bind(Border.BorderBrushProperty, _toast.GetResourceObservable("LineBright"));
		// Captured per toast so a tick removes only its own toast and leaves a newer one in place.
		var current = _toast;
		Children.Add(current);
		// Stopping the previous timer keeps an older toast's tick from firing after it has been
		// replaced.
		_toastTimer?.Stop();
		_toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
		_toastTimer.Tick += (_, _) =>
		{
			_toastTimer?.Stop();
			if (ReferenceEquals(_toast, current)) { Children.Remove(current); _toast = null; }
		};
		_toastTimer.Start();
	}

	protected override Size MeasureOverride(Size availableSize)
	{
		foreach (var child in Children) child.Measure(availableSize);
		// Reports zero desired size so the host takes no layout space. Children still measure
		// against the full available size and are arranged over the whole area.
		return new Size(0, 0);
	}

	protected override Size ArrangeOverride(Size finalSize)
	{
		foreach (var child in Children) child.Arrange(new Rect(finalSize));
		return finalSize;
	}
}

/// <summary>Art einer MessageAsync-Meldung — bestimmt das Symbol des Dialogs.</summary>
public enum DialogKind
{
	Info,
	Question,
	Warning,
	Error
}
