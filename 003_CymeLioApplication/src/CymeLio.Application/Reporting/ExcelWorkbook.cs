/*
 * Builds a single-sheet .xlsx package from a TableExportDocument and writes it into a caller-owned
 * stream as a zip of hand-written SpreadsheetML parts. Write validates the whole document first.
 * It then emits the content types, relationships, workbook, styles and worksheet in that order.
 * The worksheet holds a title row, one row per metadata entry, a blank row, the header row, the
 * data rows and an optional totals row. The style indices chosen in WriteRow point into the fixed
 * cellXfs table built in WriteStyles, so the two must change together.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using CymeLio.Core.Rules;

namespace CymeLio.Application.Reporting;

public static class ExcelWorkbook
{
    /// <summary>
    /// The invariant culture keeps numbers written into the XML independent of the server's locale,
    /// so 1234.5 never becomes "1234,5".
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    private const string SpreadsheetNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string RelationshipNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>
    /// Rejects a document that would break the file before anything is written. The row limit
    /// counts the title row, the metadata rows, a blank row, the header, the data rows and the
    /// totals row: 10 rows, 2 metadata entries and totals give 16.
    /// </summary>
    private static void Validate(TableExportDocument document)
    {
        if (document.Columns.Count == 0) throw new ValidationException("Báo cáo phải có ít nhất một cột.");
        if (document.Columns.Count > 16_384) throw new ValidationException("Báo cáo Excel vượt quá 16.384 cột.");
        // The sum is taken as long so that a huge row count cannot overflow int before the
        // comparison.
        if ((long)document.Rows.Count + document.Metadata.Count + 3 + (document.Totals is null ? 0 : 1) > 1_048_576)
            throw new ValidationException("Báo cáo vượt quá 1.048.576 dòng. Hãy thu hẹp bộ lọc rồi xuất lại.");
        ValidateText(document.Title);
        foreach (var item in document.Metadata) ValidateText($"{item.Key}: {item.Value}");
        foreach (var column in document.Columns) ValidateText(column.Header);
        foreach (var row in document.Rows) ValidateRow(row, document.Columns);
        if (document.Totals is not null) ValidateRow(document.Totals, document.Columns);
    }

    /// <summary>
    /// Checks each cell the way WriteRow will later write it. Strings are text in any column, Date
    /// and DateTime values go through AsDate, other non-text kinds go through Numeric, and anything
    /// in a Text column goes through its invariant string. Null cells are skipped because WriteRow
    /// omits them.
    /// </summary>
    private static void ValidateRow(IReadOnlyList<object?> row, IReadOnlyList<ExportColumn> columns)
    {
        if (row.Count != columns.Count) throw new ValidationException("Số ô dữ liệu không khớp các cột báo cáo.");
        for (var index = 0; index < columns.Count; index++)
        {
            var value = row[index];
            if (value is null) continue;
            if (value is string text) { ValidateText(text); continue; }
            if (columns[index].Kind is ExportColumnKind.Date or ExportColumnKind.DateTime)
            {
                var date = AsDate(value);
                // Years outside 1900–9999 are rejected because Excel's 1900 date system, used by
                // ExcelDate, cannot represent them.
                if (date.Year is < 1900 or > 9999) throw new ValidationException("Ngày trong file Excel phải từ năm 1900 đến năm 9999.");
            }
            else if (columns[index].Kind != ExportColumnKind.Text)
            {
                Numeric(value);
            }
            else ValidateText(Convert.ToString(value, Invariant) ?? "");
        }
    }

    /// <summary>
    /// 32,767 is Excel's per-cell character limit. VerifyXmlChars throws for characters XML 1.0
    /// cannot carry, and both cases become a ValidationException.
    /// </summary>
    private static void ValidateText(string value)
    {
        if (value.Length > 32_767) throw new ValidationException("Một ô vượt quá 32.767 ký tự của Excel. Hãy rút ngắn nội dung rồi xuất lại.");
        try { XmlConvert.VerifyXmlChars(value); } catch (XmlException) { throw new ValidationException("Nội dung chứa ký tự không hợp lệ trong Excel. Hãy sửa nội dung rồi xuất lại."); }
    }
    /// <summary>
    /// A DateOnly value becomes midnight of that day, and any other type in a date column is
    /// rejected.
    /// </summary>
    private static DateTime AsDate(object value) => value switch { DateTime date => date, DateOnly date => date.ToDateTime(TimeOnly.MinValue), _ => throw new ValidationException("Dữ liệu ngày không hợp lệ trong báo cáo.") };
    /// <summary>
    /// Formats a numeric cell value for a v element and also serves as the numeric check in
    /// ValidateRow. Doubles and floats use round-trip "R" formatting, while NaN, infinities and
    /// non-numeric types throw.
    /// </summary>
    private static string Numeric(object value) => value switch
    {
        decimal number => number.ToString(Invariant),
        byte or sbyte or short or ushort or int or uint or long or ulong => Convert.ToString(value, Invariant)!,
        double number when double.IsFinite(number) => number.ToString("R", Invariant),
        float number when float.IsFinite(number) => number.ToString("R", Invariant),
        _ => throw new ValidationException("Dữ liệu số không hợp lệ trong báo cáo.")
    };

    /// <summary>
    /// The archive is opened with leaveOpen true, so the caller's stream stays open and remains the
    /// caller's to dispose. Validation runs before the archive exists, so an invalid document
    /// throws without touching the stream.
    /// </summary>
    public static void Write(Stream stream, TableExportDocument document)
    {
        Validate(document);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create, true);
        WriteXmlPart(archive, "[Content_Types].xml", writer =>
        {
            writer.WriteStartElement("Types", "http://schemas.openxmlformats.org/package/2006/content-types");
            Empty(writer, "Default", "http://schemas.openxmlformats.org/package/2006/content-types", ("Extension", "rels"), ("ContentType", "application/vnd.openxmlformats-package.relationships+xml"));
            Empty(writer, "Default", "http://schemas.openxmlformats.org/package/2006/content-types", ("Extension", "xml"), ("ContentType", "application/xml"));
            Empty(writer, "Override", "http://schemas.openxmlformats.org/package/2006/content-types", ("PartName", "/xl/workbook.xml"), ("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"));
            Empty(writer, "Override", "http://schemas.openxmlformats.org/package/2006/content-types", ("PartName", "/xl/styles.xml"), ("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml"));
            Empty(writer, "Override", "http://schemas.openxmlformats.org/package/2006/content-types", ("PartName", "/xl/worksheets/sheet1.xml"), ("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"));
            writer.WriteEndElement();
        });
        // The rId1 in workbook.xml.rels must match the r:id on the sheet element below, and its
        // target must match the sheet1.xml part written last.
        WriteRelationships(archive, "_rels/.rels", [("rId1", "officeDocument", "xl/workbook.xml")]);
        WriteRelationships(archive, "xl/_rels/workbook.xml.rels", [("rId1", "worksheet", "worksheets/sheet1.xml"), ("rId2", "styles", "styles.xml")]);
        WriteXmlPart(archive, "xl/workbook.xml", writer =>
        {
            writer.WriteStartElement("workbook", SpreadsheetNs);
            writer.WriteStartElement("bookViews", SpreadsheetNs);
            Empty(writer, "workbookView", SpreadsheetNs);
            writer.WriteEndElement();
            writer.WriteStartElement("sheets", SpreadsheetNs);
            writer.WriteStartElement("sheet", SpreadsheetNs);
            writer.WriteAttributeString("name", "Báo cáo");
            writer.WriteAttributeString("sheetId", "1");
            writer.WriteAttributeString("r", "id", RelationshipNs, "rId1");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        });
        WriteXmlPart(archive, "xl/styles.xml", WriteStyles);
        WriteXmlPart(archive, "xl/worksheets/sheet1.xml", writer => WriteWorksheet(writer, document));
    }

    private static void WriteRelationships(ZipArchive archive, string path, (string Id, string Type, string Target)[] relationships) => WriteXmlPart(archive, path, writer =>
    {
        writer.WriteStartElement("Relationships", "http://schemas.openxmlformats.org/package/2006/relationships");
        foreach (var relationship in relationships)
            Empty(writer, "Relationship", "http://schemas.openxmlformats.org/package/2006/relationships",
                ("Id", relationship.Id), ("Type", $"http://schemas.openxmlformats.org/officeDocument/2006/relationships/{relationship.Type}"), ("Target", relationship.Target));
        writer.WriteEndElement();
    });

    /// <summary>
    /// Each part becomes a new zip entry. The writer is disposed before the entry stream, because
    /// using declarations dispose in reverse order, so the XML is flushed into the entry before it
    /// closes. The text is UTF-8 without a byte order mark, and Entitize keeps carriage returns and
    /// attribute line breaks from being normalized away on read.
    /// </summary>
    private static void WriteXmlPart(ZipArchive archive, string path, Action<XmlWriter> write)
    {
        using var part = archive.CreateEntry(path, CompressionLevel.Optimal).Open();
        var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = false, NewLineHandling = NewLineHandling.Entitize };
        using var writer = XmlWriter.Create(part, settings);
        writer.WriteStartDocument();
        write(writer);
        writer.WriteEndDocument();
    }

    /// <summary>
    /// Builds the fixed style table. Font 0 is regular, font 1 is the bold 16pt title and font 2 is
    /// the bold white header. Fill 2 is the solid header background. In cellXfs, style 0 is plain,
    /// 1 is the title, 2 is the header, and 3–7 hold the number formats for Number, Money, Rate,
    /// Date and DateTime.
    /// </summary>
    private static void WriteStyles(XmlWriter writer)
    {
        writer.WriteStartElement("styleSheet", SpreadsheetNs);
        writer.WriteStartElement("numFmts", SpreadsheetNs);
        writer.WriteAttributeString("count", "5");
        // The custom formats take ids 164–168, above the built-in range, in the same order as
        // styles 3–7.
        string[] formats = ["#,##0.##", "#,##0\" đ\"", "#,##0\" đ\"", "dd/mm/yyyy", "dd/mm/yyyy hh:mm:ss"];
        for (var index = 0; index < formats.Length; index++)
            Empty(writer, "numFmt", SpreadsheetNs, ("numFmtId", (164 + index).ToString(Invariant)), ("formatCode", formats[index]));
        writer.WriteEndElement();
        writer.WriteStartElement("fonts", SpreadsheetNs);
        writer.WriteAttributeString("count", "3");
        for (var index = 0; index < 3; index++)
        {
            writer.WriteStartElement("font", SpreadsheetNs);
            if (index > 0) Empty(writer, "b", SpreadsheetNs);
            Empty(writer, "sz", SpreadsheetNs, ("val", index == 1 ? "16" : "11"));
            Empty(writer, "color", SpreadsheetNs, ("rgb", index == 2 ? "FFFFFFFF" : "FF243B53"));
            Empty(writer, "name", SpreadsheetNs, ("val", "Calibri"));
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
        writer.WriteStartElement("fills", SpreadsheetNs);
        writer.WriteAttributeString("count", "3");
        // Fills 0 and 1 hold the none and gray125 patterns that spreadsheet readers reserve, so
        // the header fill sits at index 2.
        foreach (var pattern in new[] { "none", "gray125", "solid" })
        {
            writer.WriteStartElement("fill", SpreadsheetNs);
            writer.WriteStartElement("patternFill", SpreadsheetNs);
            writer.WriteAttributeString("patternType", pattern);
            if (pattern == "solid")
            {
                Empty(writer, "fgColor", SpreadsheetNs, ("rgb", "FF2563EB"));
                Empty(writer, "bgColor", SpreadsheetNs, ("indexed", "64"));
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
        writer.WriteStartElement("borders", SpreadsheetNs);
        writer.WriteAttributeString("count", "1");
        writer.WriteStartElement("border", SpreadsheetNs);
        foreach (var side in new[] { "left", "right", "top", "bottom", "diagonal" }) Empty(writer, side, SpreadsheetNs);
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteStartElement("cellStyleXfs", SpreadsheetNs);
        writer.WriteAttributeString("count", "1");
        Empty(writer, "xf", SpreadsheetNs, ("numFmtId", "0"), ("fontId", "0"), ("fillId", "0"), ("borderId", "0"));
        writer.WriteEndElement();
        writer.WriteStartElement("cellXfs", SpreadsheetNs);
        writer.WriteAttributeString("count", "8");
        for (var style = 0; style < 8; style++)
        {
            writer.WriteStartElement("xf", SpreadsheetNs);
            // 161 + style maps styles 3–7 to format ids 164–168: style 6 (Date) gets 167,
            // dd/mm/yyyy. Styles 0–2 use the General format 0.
            writer.WriteAttributeString("numFmtId", style >= 3 ? (161 + style).ToString(Invariant) : "0");
            writer.WriteAttributeString("fontId", style is 1 or 2 ? style.ToString(Invariant) : "0");
            writer.WriteAttributeString("fillId", style == 2 ? "2" : "0");
            writer.WriteAttributeString("borderId", "0");
            writer.WriteAttributeString("xfId", "0");
            if (style >= 3) writer.WriteAttributeString("applyNumberFormat", "1");
            // Every style wraps text and aligns it to the top, so long cells grow downward instead
            // of spilling into their neighbours.
            Empty(writer, "alignment", SpreadsheetNs, ("vertical", "top"), ("wrapText", "1"));
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
        writer.WriteStartElement("cellStyles", SpreadsheetNs);
        writer.WriteAttributeString("count", "1");
        Empty(writer, "cellStyle", SpreadsheetNs, ("name", "Normal"), ("xfId", "0"), ("builtinId", "0"));
        writer.WriteEndElement();
        writer.WriteEndElement();
    }

    /// <summary>
    /// Writes the worksheet children in the order SpreadsheetML requires: dimension, sheetViews,
    /// cols, sheetData, autoFilter, mergeCells, pageMargins. Row numbers follow the layout counted
    /// in Validate; with 2 metadata entries the header is row 5 and the data starts at row 6.
    /// </summary>
    private static void WriteWorksheet(XmlWriter writer, TableExportDocument document)
    {
        // Placing headerRow here leaves row Metadata.Count + 2 empty between the metadata block
        // and the header.
        var headerRow = document.Metadata.Count + 3;
        var lastColumn = ColumnReference(document.Columns.Count - 1);
        var lastRow = headerRow + document.Rows.Count;
        writer.WriteStartElement("worksheet", SpreadsheetNs);
        Empty(writer, "dimension", SpreadsheetNs, ("ref", $"A1:{lastColumn}{(lastRow + (document.Totals is null ? 0 : 1)).ToString(Invariant)}"));
        writer.WriteStartElement("sheetViews", SpreadsheetNs);
        writer.WriteStartElement("sheetView", SpreadsheetNs);
        writer.WriteAttributeString("workbookViewId", "0");
        // Freezing at ySplit = headerRow keeps the title, metadata and header visible while the
        // data rows scroll.
        Empty(writer, "pane", SpreadsheetNs, ("ySplit", headerRow.ToString(Invariant)), ("topLeftCell", $"A{(headerRow + 1).ToString(Invariant)}"), ("activePane", "bottomLeft"), ("state", "frozen"));
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteStartElement("cols", SpreadsheetNs);
        for (var index = 0; index < document.Columns.Count; index++)
        {
            // The width follows the header length plus padding and is clamped. A 9-character
            // header gives 14, raised to 18; a 50-character header gives 55, cut to 42.
            var width = Math.Clamp(document.Columns[index].Header.Length + 5, 18, 42);
            Empty(writer, "col", SpreadsheetNs, ("min", (index + 1).ToString(Invariant)), ("max", (index + 1).ToString(Invariant)), ("width", width.ToString(Invariant)), ("customWidth", "1"));
        }
        writer.WriteEndElement();
        writer.WriteStartElement("sheetData", SpreadsheetNs);
        // The title and metadata rows go through WriteRow with a single Text column, so each is
        // written as one inline string in column A. The title gets style 1 and the header row gets
        // style 2.
        WriteRow(writer, 1, [document.Title], [new ExportColumn("", ExportColumnKind.Text)], 1);
        for (var index = 0; index < document.Metadata.Count; index++)
            WriteRow(writer, index + 2, [$"{document.Metadata[index].Key}: {document.Metadata[index].Value}"], [new ExportColumn("", ExportColumnKind.Text)]);
        WriteRow(writer, headerRow, document.Columns.Select(column => column.Header).ToArray(), document.Columns, 2);
        for (var index = 0; index < document.Rows.Count; index++)
            WriteRow(writer, headerRow + index + 1, document.Rows[index], document.Columns);
        if (document.Totals is not null)
            WriteRow(writer, lastRow + 1, document.Totals, document.Columns);
        writer.WriteEndElement();
        // The filter range runs from the header to the last data row, so the totals row is not
        // sorted or filtered with the data.
        Empty(writer, "autoFilter", SpreadsheetNs, ("ref", $"A{headerRow.ToString(Invariant)}:{lastColumn}{lastRow.ToString(Invariant)}"));
        // With one column there is nothing to merge. Otherwise each title and metadata row spans
        // from A to the last column.
        if (document.Columns.Count > 1)
        {
            writer.WriteStartElement("mergeCells", SpreadsheetNs);
            writer.WriteAttributeString("count", (document.Metadata.Count + 1).ToString(Invariant));
            for (var row = 1; row <= document.Metadata.Count + 1; row++)
                Empty(writer, "mergeCell", SpreadsheetNs, ("ref", $"A{row.ToString(Invariant)}:{lastColumn}{row.ToString(Invariant)}"));
            writer.WriteEndElement();
        }
        Empty(writer, "pageMargins", SpreadsheetNs, ("left", "0.3"), ("right", "0.3"), ("top", "0.5"), ("bottom", "0.5"), ("header", "0.2"), ("footer", "0.2"));
        writer.WriteEndElement();
    }

    /// <summary>
    /// A null cell produces no c element, so the cell stays empty. A value is written as an inline
    /// string when it is a string or its column is Text, even in a numeric column. Otherwise the
    /// column kind picks the style, unless forcedStyle overrides it.
    /// </summary>
    private static void WriteRow(XmlWriter writer, int rowNumber, IReadOnlyList<object?> row, IReadOnlyList<ExportColumn> columns, int? forcedStyle = null)
    {
        writer.WriteStartElement("row", SpreadsheetNs);
        writer.WriteAttributeString("r", rowNumber.ToString(Invariant));
        for (var index = 0; index < row.Count; index++)
        {
            var value = row[index];
            if (value is null) continue;
            var kind = columns[index].Kind;
            // Money and Rate decimals are cut toward zero before writing: 1234.99 becomes 1234 and
            // -5.7 becomes -5. Other numeric types are left unchanged.
            if (value is decimal decimalValue && kind is ExportColumnKind.Money or ExportColumnKind.Rate)
                value = decimal.Truncate(decimalValue);
            var text = value is string || kind == ExportColumnKind.Text;
            var style = forcedStyle ?? (text ? 0 : kind switch { ExportColumnKind.Number => 3, ExportColumnKind.Money => 4, ExportColumnKind.Rate => 5, ExportColumnKind.Date => 6, ExportColumnKind.DateTime => 7, _ => 0 });
            writer.WriteStartElement("c", SpreadsheetNs);
            writer.WriteAttributeString("r", $"{ColumnReference(index)}{rowNumber.ToString(Invariant)}");
            writer.WriteAttributeString("s", style.ToString(Invariant));
            if (text)
            {
                writer.WriteAttributeString("t", "inlineStr");
                writer.WriteStartElement("is", SpreadsheetNs);
                writer.WriteStartElement("t", SpreadsheetNs);
                // xml:space preserve keeps leading and trailing spaces in the cell text.
                writer.WriteAttributeString("xml", "space", "http://www.w3.org/XML/1998/namespace", "preserve");
                writer.WriteString(EscapeSpreadsheetText(Convert.ToString(value, Invariant) ?? ""));
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            else writer.WriteElementString("v", SpreadsheetNs, kind is ExportColumnKind.Date or ExportColumnKind.DateTime
                    ? ExcelDate(AsDate(value)).ToString("R", Invariant)
                    : Numeric(value));
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
    }

    /// <summary>
    /// Spreadsheet software reads text of the form _xHHHH_ as an escaped character. A literal match
    /// is therefore prefixed with the escaped underscore _x005F_, so "_x0041_" becomes
    /// "_x005F_x0041_" and displays unchanged.
    /// </summary>
    private static string EscapeSpreadsheetText(string text) => Regex.Replace(text, "_x[0-9a-fA-F]{4}_", match => $"_x005F_{match.Value[1..]}");

    /// <summary>
    /// Excel's 1900 system counts a nonexistent 29 February 1900. OLE Automation dates and Excel
    /// serials agree from 1 March 1900 on, but before it the OA date is one higher: 1 January 1900
    /// has OA date 2 and is written as 1.
    /// </summary>
    private static double ExcelDate(DateTime date) => date < new DateTime(1900, 3, 1) ? date.ToOADate() - 1 : date.ToOADate();
    /// <summary>
    /// Converts a zero-based index to bijective base-26 letters, where 66 - 1 + remainder runs from
    /// 'A' to 'Z'. Index 0 gives A, 25 gives Z, 26 gives AA, 27 gives AB and 16383 gives XFD.
    /// </summary>
    private static string ColumnReference(int column)
    {
        var reference = "";
        for (var value = column + 1; value > 0; value = (value - 1) / 26)
        {
            var character = (char)(66 + ((value - 1) % 26) - 1);
            reference = character + reference;
        }
        return reference;
    }

    /// <summary>
    /// Writes an element with no content. Its attributes carry no namespace, as the package and
    /// SpreadsheetML attributes here expect.
    /// </summary>
    private static void Empty(XmlWriter writer, string element, string ns, params (string Name, string Value)[] attributes)
    {
        writer.WriteStartElement(element, ns);
        foreach (var (name, value) in attributes)
            writer.WriteAttributeString(name, value);
        writer.WriteEndElement();
    }
}
