using ClosedXML.Excel;

namespace TextObserver.Core.Export;

/// <summary>Spreadsheet (.xlsx) export of a table of rows; an optional metadata line goes above the header.</summary>
public static class WorkbookWriter
{
    public sealed record Column<T>(string Header, Func<T, object?> Value);

    public static string FileDialogFilter(bool fr) =>
        fr ? "Classeur Excel (*.xlsx)|*.xlsx" : "Excel workbook (*.xlsx)|*.xlsx";

    /// <summary>False when the workbook cannot be written (callers then fall back to delimited text).</summary>
    public static bool TryWrite<T>(string path, string sheetName, IReadOnlyList<Column<T>> columns, IEnumerable<T> rows, string? metadata)
    {
        try
        {
            using var book = new XLWorkbook();
            var sheet = book.Worksheets.Add(sheetName);
            var r = 1;
            if (!string.IsNullOrEmpty(metadata)) { sheet.Cell(r, 1).Value = metadata; r += 2; }
            var headerRow = r;
            for (var c = 0; c < columns.Count; c++) sheet.Cell(r, c + 1).Value = columns[c].Header;
            sheet.Row(r).Style.Font.Bold = true;
            foreach (var row in rows)
            {
                r++;
                for (var c = 0; c < columns.Count; c++)
                    sheet.Cell(r, c + 1).Value = XLCellValue.FromObject(columns[c].Value(row));
            }
            sheet.SheetView.FreezeRows(headerRow);
            book.SaveAs(path);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
