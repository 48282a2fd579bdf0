namespace RalteRel.Reports.Excel;

/// <summary>Builds the .xlsx files the report pages offer for download.</summary>
public interface IExcelExporter
{
    /// <summary>
    /// One sheet named after <paramref name="title"/>: the branding and title on the first row,
    /// the subtitle on the second, then the headers, the rows and, when given, a bold totals row.
    /// </summary>
    byte[] BuildTable(
        string branding,
        string title,
        string subtitle,
        IReadOnlyList<string> headers,
        IEnumerable<IReadOnlyList<object?>> rows,
        IReadOnlyList<object?>? totals = null);
}
