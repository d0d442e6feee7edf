/*
 * Lets the user choose a table size in two ways: hovering over and clicking an 8 × 10 grid of
 * cells, or typing row and column counts. It also offers a header-row option. Both ways end in
 * Commit, which validates the two number fields and on success stores Rows and Columns and
 * accepts. A grid click first writes its size into those fields, so validation and the stored
 * result come from one place. Show returns the dialog itself so the caller can read the
 * properties, or null when cancelled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace RalsaTia.Dialogs;

/// <summary>Raster-Auswahl (wie in Textverarbeitungen) plus Zähler; bestätigt Zeilen/Spalten/Kopfzeile.</summary>
public sealed class TableDialog : FormDialog
{
    /// <summary>
    /// These defaults match the initial field values and the checked header box, so confirming
    /// without changes gives a 3 × 3 table with a header row.
    /// </summary>
    public int Rows { get; private set; } = 3;
    public int Columns { get; private set; } = 3;
    public bool HeaderRow { get; private set; } = true;

    private TableDialog()
    {
        Title = "Tabelle einfügen";
        var root = new StackPanel { Width = 360 };
        root.Children.Add(Caption("GRÖSSE"));

        var preview = new TextBlock { Text = "3 × 3", Margin = new Thickness(0, 0, 0, 6) };
        preview.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        var grid = new UniformGrid { Rows = 8, Columns = 10, Width = 300, Height = 240, HorizontalAlignment = HorizontalAlignment.Left };
        var cells = new List<Border>();
        // The cell handlers are created before the number boxes exist. The boxes are assigned
        // later in this constructor, before any mouse event can fire.
        TextBox rowsBox = null!;
        TextBox colsBox = null!;
        for (int rr = 0; rr < 8; rr++)
        for (int cc = 0; cc < 10; cc++)
        {
            // The values are 1-based and captured per cell, so clicking the top-left cell means 1
            // × 1.
            int row = rr + 1, col = cc + 1;
            var cell = new Border
            {
                Margin = new Thickness(2), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2),
                Tag = (row, col), Cursor = System.Windows.Input.Cursors.Hand
            };
            cell.SetResourceReference(Border.BorderBrushProperty, "LineBright");
            cell.SetResourceReference(Border.BackgroundProperty, "Bg0");
            cell.MouseEnter += (_, _) =>
            {
                // Every cell is recoloured on each hover. Hovering row 2, column 3 highlights the
                // 6 cells with row ≤ 2 and column ≤ 3.
                foreach (var c in cells)
                {
                    var (cellRow, cellCol) = ((int, int))c.Tag;
                    bool inSel = cellRow <= row && cellCol <= col;
                    c.SetResourceReference(Border.BackgroundProperty, inSel ? "AccentSoft" : "Bg0");
                    c.SetResourceReference(Border.BorderBrushProperty, inSel ? "Accent" : "LineBright");
                }
                preview.Text = $"{row} × {col}";
            };
            cell.MouseLeftButtonUp += (_, _) =>
            {
                // The clicked size is written into the fields, so Commit validates it exactly like
                // typed input.
                rowsBox.Text = row.ToString(System.Globalization.CultureInfo.CurrentCulture);
                colsBox.Text = col.ToString(System.Globalization.CultureInfo.CurrentCulture);
                Commit(rowsBox, colsBox);
            };
            cells.Add(cell);
            grid.Children.Add(cell);
        }
        root.Children.Add(preview);
        root.Children.Add(grid);
        var bottom = Row(root, 2);
        rowsBox = Number(bottom, "Zeilen", 3, "0");
        colsBox = Number(bottom, "Spalten", 3, "0");
        var header = new CheckBox { Content = "Erste Zeile als Kopfzeile (fett, hinterlegt)", IsChecked = true, Margin = new Thickness(0, 12, 0, 0) };
        // HeaderRow is updated on each toggle. After a cancel, Show returns null, so the value is
        // never read.
        header.Click += (_, _) => HeaderRow = header.IsChecked == true;
        root.Children.Add(header);
        root.Children.Add(ErrorText);
        root.Children.Add(Buttons("Einfügen", () => Commit(rowsBox, colsBox)));
        Content = root;
    }

    private void Commit(TextBox rows, TextBox cols)
    {
        // The limits are 1–500 rows and 1–40 columns, so every grid choice (at most 8 × 10)
        // passes. Because of short-circuit evaluation, the columns are only checked when the rows
        // are valid.
        if (!TryNumber(rows, 1, 500, out var r) || !TryNumber(cols, 1, 40, out var c))
            ShowError("Zeilen: 1–500, Spalten: 1–40.");
        else { Rows = (int)r; Columns = (int)c; Accept(); }
    }

    /// <summary>Zeigt den Dialog modal; null bei Abbruch.</summary>
    public static TableDialog? Show(Window owner)
    {
        var d = new TableDialog { Owner = owner };
        // Both false and null from ShowDialog count as a cancel.
        return d.ShowDialog() == true ? d : null;
    }
}
