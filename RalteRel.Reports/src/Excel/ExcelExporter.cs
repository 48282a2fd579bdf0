/*
 * Builds a one-sheet, right-to-left workbook with ClosedXML and returns it as .xlsx bytes. Title
 * rows come first, then a bold header row at row 4, one row per data item, an optional bold totals
 * row, and finally column widths fitted to the content.
 */
using ClosedXML.Excel;

namespace RalteRel.Reports.Excel;

public sealed class ExcelExporter : IExcelExporter
{
    public byte[] BuildTable(
        string branding,
        string title,
        string subtitle,
        IReadOnlyList<string> headers,
        IEnumerable<IReadOnlyList<object?>> rows,
        IReadOnlyList<object?>? totals = null)
    {
        using var workbook = new XLWorkbook { RightToLeft = true };
        // Sheet names are limited to 31 characters and may not hold []:*?/\ .
        var sheetName = new string(title.Where(c => !"[]:*?/\\".Contains(c)).Take(31).ToArray());
        // A title made only of forbidden characters leaves an empty name, so "Sheet1" is used.
        var sheet = workbook.Worksheets.Add(sheetName.Length > 0 ? sheetName : "Sheet1");

        sheet.Cell(1, 1).Value = $"{branding} — {title}";
        sheet.Cell(1, 1).Style.Font.Bold = true;
        sheet.Cell(2, 1).Value = subtitle;

        const int headerRow = 4;
        for (var c = 0; c < headers.Count; c++)
            sheet.Cell(headerRow, c + 1).Value = headers[c];
        sheet.Row(headerRow).Style.Font.Bold = true;

        // Data starts at row 5, and totals go directly under the last data row, or at row 5 when
        // there are no rows.
        var r = headerRow + 1;
        foreach (var row in rows)
            WriteRow(sheet, r++, row);
        if (totals is not null)
        {
            WriteRow(sheet, r, totals);
            sheet.Row(r).Style.Font.Bold = true;
        }

        sheet.Columns().AdjustToContents();
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    private static void WriteRow(IXLWorksheet sheet, int row, IReadOnlyList<object?> values)
    {
        for (var c = 0; c < values.Count; c++)
            sheet.Cell(row, c + 1).Value = XLCellValue.FromObject(values[c]);
    }
}
