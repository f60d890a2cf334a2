using System.ComponentModel;
using System.Globalization;
using System.Security;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Extensions.Logging;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace QuareVo.ChatUI.WindowsTools.Tools;

/// <summary>
/// Word, Excel and PowerPoint tools. Creating, appending, reading and writing documents works on the
/// files themselves through the Open XML SDK, so no Office install is needed. Sending Outlook mail,
/// exporting to PDF, printing and opening drive the installed Office app, and say so plainly when it
/// is not there.
/// </summary>
public sealed class OfficeTools(ILogger<OfficeTools> logger)
{
    // --- Word ---

    [Description("Create a new Word (.docx) document from text; each line becomes a paragraph.")]
    public Task<string> CreateWordDocumentAsync(
        [Description("Full path of the new .docx file; it must not exist yet.")] string path,
        [Description("The document text; each line becomes a paragraph.")] string text)
    {
        try
        {
            if (File.Exists(path)) return Task.FromResult($"'{path}' already exists — use append_word_document to add to it.");
            CreateParent(path);
            // Empty text still yields one empty paragraph. A lone \r is not treated as a line
            // break and stays in the text.
            var paragraphs = WordParagraphs(text);
            // Disposal writes the package at the end of the try block, so a failure while saving
            // is still caught below.
            using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
            doc.AddMainDocumentPart().Document = new W.Document(new W.Body(paragraphs));
            return Task.FromResult($"Created Word document '{path}' ({paragraphs.Count} paragraph(s)).");
        }
        catch (Exception ex) { return Task.FromResult(Fail("create the Word document", ex)); }
    }

    [Description("Append text to the end of an existing Word (.docx) document; each line becomes a paragraph.")]
    public Task<string> AppendWordDocumentAsync(
        [Description("Full path of the existing .docx file.")] string path,
        [Description("The text to add; each line becomes a paragraph.")] string text)
    {
        try
        {
            using var doc = WordprocessingDocument.Open(path, true);
            var body = doc.MainDocumentPart?.Document?.Body ?? throw new InvalidDataException("the file has no document body");
            // The section properties must stay the body's last child, so new paragraphs go before them.
            var section = body.Elements<W.SectionProperties>().LastOrDefault();
            var paragraphs = WordParagraphs(text);
            // Each paragraph goes directly before the section properties, after the ones inserted
            // before it, so the lines keep their order. Without section properties they go at the
            // end.
            foreach (var paragraph in paragraphs)
            {
                if (section is null) body.Append(paragraph);
                else body.InsertBefore(paragraph, section);
            }
            return Task.FromResult($"Appended {paragraphs.Count} paragraph(s) to '{path}'.");
        }
        catch (Exception ex) { return Task.FromResult(Fail("append to the Word document", ex)); }
    }

    [Description("Read all text from a Word (.docx) document, one paragraph per line.")]
    public Task<string> ReadWordDocumentAsync([Description("Full path of the .docx file.")] string path)
    {
        try
        {
            using var doc = WordprocessingDocument.Open(path, false);
            var body = doc.MainDocumentPart?.Document?.Body;
            // Descendants also reaches paragraphs inside tables, so each cell paragraph becomes
            // its own line.
            var text = body is null ? string.Empty : string.Join("\n", body.Descendants<W.Paragraph>().Select(p => p.InnerText));
            return Task.FromResult(string.IsNullOrWhiteSpace(text) ? $"'{path}' has no text." : text);
        }
        catch (Exception ex) { return Task.FromResult(Fail("read the Word document", ex)); }
    }

    // --- Excel ---

    [Description("Read a worksheet from an Excel (.xlsx) file. Each line is one row as 'A1=value | B1=value'.")]
    public Task<string> ReadExcelSheetAsync(
        [Description("Full path of the .xlsx file.")] string path,
        [Description("Worksheet name; empty for the first sheet.")] string sheet = "",
        [Description("Most rows to return.")] int maxRows = 100)
    {
        try
        {
            using var doc = SpreadsheetDocument.Open(path, false);
            var workbook = doc.WorkbookPart ?? throw new InvalidDataException("the file has no workbook");
            var sheets = workbook.Workbook?.Sheets?.Elements<S.Sheet>().ToList() ?? [];
            var found = string.IsNullOrWhiteSpace(sheet)
                ? sheets.FirstOrDefault()
                : sheets.FirstOrDefault(s => string.Equals(s.Name?.Value, sheet, StringComparison.OrdinalIgnoreCase));
            // This is reached both for an unknown name and for a workbook with no sheets.
            if (found?.Id?.Value is not { } id)
                return Task.FromResult($"No sheet named '{sheet}' in '{path}'. Sheets: {string.Join(", ", sheets.Select(s => s.Name?.Value))}.");

            var shared = workbook.SharedStringTablePart?.SharedStringTable?.Elements<S.SharedStringItem>().ToList();
            // Only rows stored in the file are listed, so blank rows are absent from both the
            // output and the count.
            var rows = ((WorksheetPart)workbook.GetPartById(id)).Worksheet?.Descendants<S.Row>().ToList() ?? [];
            var text = new StringBuilder($"Sheet '{found.Name?.Value}' ({rows.Count} row(s)):");
            foreach (var row in rows.Take(maxRows))
                text.Append('\n').Append(string.Join(" | ", row.Elements<S.Cell>().Select(c => $"{c.CellReference?.Value}={CellText(c, shared)}")));
            // A maxRows of zero or less returns no rows but still reports the total here.
            if (rows.Count > maxRows) text.Append($"\n(first {maxRows} of {rows.Count} rows)");
            return Task.FromResult(text.ToString());
        }
        catch (Exception ex) { return Task.FromResult(Fail("read the Excel sheet", ex)); }
    }

    [Description("Write a block of cells to an Excel (.xlsx) file, creating the file or sheet if missing. Numbers are stored as numbers, everything else as text.")]
    public Task<string> WriteExcelCellsAsync(
        [Description("Full path of the .xlsx file; created if missing.")] string path,
        [Description("The rows to write, top to bottom; each row is a list of cell values, left to right.")] string[][] rows,
        [Description("Top-left cell of the block, e.g. 'A1' or 'C5'.")] string startCell = "A1",
        [Description("Worksheet name; created if missing.")] string sheet = "Sheet1")
    {
        try
        {
            var (startColumn, startRow) = ParseCellReference(startCell);
            var created = !File.Exists(path);
            if (created) CreateParent(path);
            using var doc = created ? SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook) : SpreadsheetDocument.Open(path, true);
            var workbook = doc.WorkbookPart ?? doc.AddWorkbookPart();
            workbook.Workbook ??= new S.Workbook();
            var sheetName = string.IsNullOrWhiteSpace(sheet) ? "Sheet1" : sheet;
            var sheetData = SheetData(workbook, sheetName);

            var count = 0;
            for (var r = 0; r < rows.Length; r++)
                for (var c = 0; c < rows[r].Length; c++, count++)
                    SetCell(sheetData, startColumn + c, startRow + (uint)r, rows[r][c]);
            return Task.FromResult($"Wrote {count} cell(s) from {startCell.ToUpperInvariant()} on '{sheetName}' in '{path}'" +
                                   (created ? " (new workbook)." : "."));
        }
        catch (Exception ex) { return Task.FromResult(Fail("write the Excel cells", ex)); }
    }

    // --- PowerPoint ---

    [Description("Create a basic PowerPoint (.pptx) with one slide per entry: the entry's first line is the slide title, the rest its body.")]
    public Task<string> CreatePowerPointAsync(
        [Description("Full path of the new .pptx file; it must not exist yet.")] string path,
        [Description("One entry per slide: first line the title, following lines the body text.")] string[] slides)
    {
        try
        {
            if (File.Exists(path)) return Task.FromResult($"'{path}' already exists — choose another file name.");
            // Both checks run before anything is written to disk.
            if (slides.Length == 0) return Task.FromResult("Give at least one slide.");
            CreateParent(path);
            using var doc = PresentationDocument.Create(path, PresentationDocumentType.Presentation);
            var presentation = doc.AddPresentationPart();
            // The fixed ids "rIdMaster" and "rIdLayout" are named again inside the presentation
            // and master XML, so renaming one here means renaming it there too.
            var master = presentation.AddNewPart<SlideMasterPart>("rIdMaster");
            var layout = master.AddNewPart<SlideLayoutPart>("rIdLayout");
            // Each layout refers back to its master, and each slide refers to its layout.
            layout.AddPart(master);
            var theme = master.AddNewPart<ThemePart>("rIdTheme");
            presentation.AddPart(theme);
            Feed(theme, ThemeXml);
            Feed(layout, LayoutXml);
            Feed(master, MasterXml);

            var slideIds = new P.SlideIdList();
            for (var i = 0; i < slides.Length; i++)
            {
                // Split always returns at least one element, so lines[0] exists. An empty entry
                // gives an empty title and one empty body paragraph.
                var lines = slides[i].Replace("\r\n", "\n").Split('\n');
                var slide = presentation.AddNewPart<SlidePart>();
                slide.AddPart(layout);
                Feed(slide, SlideXml(lines[0], lines.Skip(1)));
                // Slide ids must lie between 256 and 2147483647. The first slide gets 256 and each
                // further slide the next number. The relationship id comes from the part just
                // added, which the SDK names itself.
                slideIds.Append(new P.SlideId { Id = 256U + (uint)i, RelationshipId = presentation.GetIdOfPart(slide) });
            }

            // This is set last, after every slide part exists, because the slide id list needs
            // each slide's relationship id. The master id 2147483648 is the lowest value the
            // format allows for a master, and it must match the "rIdMaster" relationship.
            presentation.Presentation = new P.Presentation(
                new P.SlideMasterIdList(new P.SlideMasterId { Id = 2147483648U, RelationshipId = "rIdMaster" }),
                slideIds,
                new P.SlideSize { Cx = SlideWidth, Cy = SlideHeight },
                new P.NotesSize { Cx = SlideHeight, Cy = SlideWidth });
            return Task.FromResult($"Created PowerPoint '{path}' with {slides.Length} slide(s).");
        }
        catch (Exception ex) { return Task.FromResult(Fail("create the PowerPoint", ex)); }
    }

    [Description("Read all slide text from a PowerPoint (.pptx), slide by slide.")]
    public Task<string> ReadPowerPointTextAsync([Description("Full path of the .pptx file.")] string path)
    {
        try
        {
            using var doc = PresentationDocument.Open(path, false);
            var presentation = doc.PresentationPart ?? throw new InvalidDataException("the file has no presentation");
            var ids = presentation.Presentation?.SlideIdList?.Elements<P.SlideId>().ToList() ?? [];
            var text = new StringBuilder($"{ids.Count} slide(s).");
            for (var i = 0; i < ids.Count; i++)
            {
                // Slides are read in presentation order from the id list. A slide id without a
                // relationship id throws and is reported through Fail.
                var slide = ((SlidePart)presentation.GetPartById(ids[i].RelationshipId!.Value!)).Slide;
                text.Append($"\n\nSlide {i + 1}:");
                // Runs are joined per paragraph, so text split across formatting runs reads back
                // whole. Empty paragraphs are skipped.
                foreach (var line in (slide?.Descendants<A.Paragraph>() ?? []).Select(p => string.Concat(p.Descendants<A.Text>().Select(t => t.Text))))
                    if (line.Length > 0) text.Append('\n').Append(line);
            }
            return Task.FromResult(text.ToString());
        }
        catch (Exception ex) { return Task.FromResult(Fail("read the PowerPoint", ex)); }
    }

    // --- Through the installed Office apps ---

    [Description("Send an email through the installed Microsoft Outlook, from its default account.")]
    public Task<string> SendOutlookEmailAsync(
        [Description("Recipient address(es), separated by ';'.")] string to,
        [Description("The subject line.")] string subject,
        [Description("The plain-text message body.")] string body,
        [Description("CC address(es), separated by ';'; empty for none.")] string cc = "",
        [Description("Full path of a file to attach; empty for none.")] string attachmentPath = "")
    {
        try
        {
            var outlook = StartOfficeApp("Outlook.Application");
            if (outlook is null) return Task.FromResult(NotInstalled("Outlook", "send the email"));
            var mail = outlook.CreateItem(0); // olMailItem
            mail.To = to;
            mail.Subject = subject;
            mail.Body = body;
            if (!string.IsNullOrWhiteSpace(cc)) mail.CC = cc;
            // Outlook runs in its own process, which does not share this process's current
            // directory, so the path is made absolute.
            if (!string.IsNullOrWhiteSpace(attachmentPath)) mail.Attachments.Add(Path.GetFullPath(attachmentPath));
            mail.Send();
            return Task.FromResult($"Sent '{subject}' to {to} through Outlook.");
        }
        catch (Exception ex) { return Task.FromResult(Fail("send the email", ex)); }
    }

    [Description("Export a Word, Excel or PowerPoint document to PDF with its installed Office app.")]
    public Task<string> ExportDocumentToPdfAsync(
        [Description("Full path of the .docx/.xlsx/.pptx (or .doc/.xls/.ppt) file.")] string path,
        [Description("Where to save the PDF; empty for the same folder and name with .pdf.")] string pdfPath = "")
        => Task.FromResult(WithOfficeDocument(path, "export to PDF", (app, document) =>
        {
            var target = Path.GetFullPath(string.IsNullOrWhiteSpace(pdfPath) ? Path.ChangeExtension(path, ".pdf") : pdfPath);
            // Argument order differs: Word takes the file name first, Excel the format type first.
            // PowerPoint saves a PDF copy with SaveAs.
            if (app == "Word") document.ExportAsFixedFormat(target, 17);        // wdExportFormatPDF
            else if (app == "Excel") document.ExportAsFixedFormat(0, target);   // xlTypePDF
            else document.SaveAs(target, 32);                                   // ppSaveAsPDF
            return $"Exported '{path}' to '{target}' with {app}.";
        }));

    [Description("Print a Word, Excel or PowerPoint document on the default printer with its installed Office app.")]
    public Task<string> PrintDocumentAsync([Description("Full path of the document to print.")] string path)
        => Task.FromResult(WithOfficeDocument(path, "print the document", (app, document) =>
        {
            // Printing in the foreground lets the job reach the spooler before the app quits.
            if (app == "Word") document.PrintOut(false);
            else if (app == "PowerPoint") { document.PrintOptions.PrintInBackground = 0; document.PrintOut(); }
            else document.PrintOut();
            return $"Sent '{path}' to the default printer with {app}.";
        }));

    [Description("Open a Word, Excel or PowerPoint document in its installed Office app, for the user to work in.")]
    public Task<string> OpenInOfficeAsync([Description("Full path of the document to open.")] string path)
    {
        try
        {
            if (!File.Exists(path)) return Task.FromResult($"File not found: {path}");
            if (AppFor(path) is not (string app, string progId)) return Task.FromResult(NotOfficeFile(path, "open the document"));
            var office = StartOfficeApp(progId);
            if (office is null) return Task.FromResult(NotInstalled(app, "open the document"));
            var full = Path.GetFullPath(path);
            // Apps started through automation stay hidden until Visible is set. The app is not
            // quit here, so the user keeps working in it.
            if (app == "Word") { office.Visible = true; office.Documents.Open(full); }
            else if (app == "Excel") { office.Visible = true; office.Workbooks.Open(full); }
            else office.Presentations.Open(full);
            return Task.FromResult($"Opened '{path}' in {app}.");
        }
        catch (Exception ex) { return Task.FromResult(Fail("open the document", ex)); }
    }

    // --- helpers ---

    private static List<W.Paragraph> WordParagraphs(string text) => text.Replace("\r\n", "\n").Split('\n')
        .Select(line => new W.Paragraph(new W.Run(new W.Text(line) { Space = SpaceProcessingModeValues.Preserve })))
        .ToList();

    private static string CellText(S.Cell cell, List<S.SharedStringItem>? shared)
    {
        if (cell.DataType?.Value == S.CellValues.InlineString) return cell.InlineString?.InnerText ?? string.Empty;
        var raw = cell.CellValue?.Text ?? string.Empty;
        // A shared string value is an index into the table. With no table or an out-of-range
        // index, the raw index is shown.
        if (cell.DataType?.Value == S.CellValues.SharedString && int.TryParse(raw, out var index))
            return shared?.ElementAtOrDefault(index)?.InnerText ?? raw;
        if (cell.DataType?.Value == S.CellValues.Boolean) return raw == "1" ? "TRUE" : "FALSE";
        // Numbers and cached formula results come back as stored. Dates show as serial numbers,
        // since styles are not read.
        return raw;
    }

    /// <summary>The named sheet's cell data; a missing sheet is added at the end of the workbook.</summary>
    private static S.SheetData SheetData(WorkbookPart workbook, string name)
    {
        var sheets = workbook.Workbook!.Sheets ??= new S.Sheets();
        var existing = sheets.Elements<S.Sheet>().FirstOrDefault(s => string.Equals(s.Name?.Value, name, StringComparison.OrdinalIgnoreCase));
        if (existing?.Id?.Value is { } id)
        {
            var worksheet = ((WorksheetPart)workbook.GetPartById(id)).Worksheet!;
            return worksheet.GetFirstChild<S.SheetData>() ?? worksheet.AppendChild(new S.SheetData());
        }

        var part = workbook.AddNewPart<WorksheetPart>();
        part.Worksheet = new S.Worksheet(new S.SheetData());
        // The new id is one above the largest existing sheet id: ids 1 and 3 give 4, where
        // counting the sheets would give 3 and collide. An empty workbook gets 1.
        var sheetId = sheets.Elements<S.Sheet>().Select(s => s.SheetId?.Value ?? 0U).DefaultIfEmpty(0U).Max() + 1;
        sheets.Append(new S.Sheet { Id = workbook.GetIdOfPart(part), SheetId = sheetId, Name = name });
        return part.Worksheet.GetFirstChild<S.SheetData>()!;
    }

    /// <summary>Sets one cell, keeping rows and cells in the ascending order Excel requires.</summary>
    private static void SetCell(S.SheetData sheetData, int column, uint rowIndex, string value)
    {
        // Rows stay in ascending RowIndex order. The first row at or past the target is found and
        // the new row goes before it, or at the end when every row is lower.
        var row = sheetData.Elements<S.Row>().FirstOrDefault(r => r.RowIndex?.Value >= rowIndex);
        if (row?.RowIndex?.Value != rowIndex)
        {
            var added = new S.Row { RowIndex = rowIndex };
            if (row is null) sheetData.Append(added);
            else sheetData.InsertBefore(added, row);
            row = added;
        }

        // Cells within a row are kept in the same ascending order, by column number.
        var cell = row.Elements<S.Cell>().FirstOrDefault(c => ParseCellReference(c.CellReference?.Value ?? "A1").Column >= column);
        if (cell is null || ParseCellReference(cell.CellReference?.Value ?? "A1").Column != column)
        {
            var added = new S.Cell { CellReference = ColumnName(column) + rowIndex };
            if (cell is null) row.Append(added);
            else row.InsertBefore(added, cell);
            cell = added;
        }

        // A formula left on the cell would be recalculated over the value just written, so it is
        // dropped first.
        cell.CellFormula = null;
        // Parsing uses the invariant culture: "1.5" and "-2e3" become numbers, while "1,5" and
        // "1,000" stay text. The original string is stored, not the parsed double.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
        {
            // A cell with no data type holds a number. The other form is cleared in each branch so
            // only one remains.
            cell.DataType = null;
            cell.InlineString = null;
            cell.CellValue = new S.CellValue(value);
        }
        else
        {
            cell.DataType = S.CellValues.InlineString;
            cell.CellValue = null;
            cell.InlineString = new S.InlineString(new S.Text(value) { Space = SpaceProcessingModeValues.Preserve });
        }
    }

    /// <summary>Splits a reference like "C12" into its 1-based column number and row.</summary>
    private static (int Column, uint Row) ParseCellReference(string reference)
    {
        var letters = new string(reference.TakeWhile(char.IsLetter).ToArray()).ToUpperInvariant();
        if (letters.Length == 0 || !uint.TryParse(reference[letters.Length..], out var row) || row == 0)
            throw new ArgumentException($"'{reference}' is not a cell reference like A1.");
        // Letters are read as base 26 with A=1, so "C" is 3 and "AB" is 1*26+2 = 28. Lower case is
        // accepted; row 0 and "$A$1" are rejected.
        return (letters.Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1), row);
    }

    private static string ColumnName(int column)
    {
        var name = string.Empty;
        // This is the inverse of ParseCellReference. 28 gives "B", then (28-1)/26 = 1 gives "A",
        // so "AB"; 26 gives "Z". Zero or less gives an empty string.
        for (; column > 0; column = (column - 1) / 26)
            name = (char)('A' + (column - 1) % 26) + name;
        return name;
    }

    private static void CreateParent(string path)
    {
        // The full path comes first, so a bare file name gets the current directory as its parent.
        // Creating an existing folder does nothing.
        var parent = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
    }

    /// <summary>
    /// .csv and .rtf go to Excel and Word as well. Any other extension yields null.
    /// </summary>
    private static (string App, string ProgId)? AppFor(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".docx" or ".doc" or ".docm" or ".rtf" => ("Word", "Word.Application"),
        ".xlsx" or ".xls" or ".xlsm" or ".csv" => ("Excel", "Excel.Application"),
        ".pptx" or ".ppt" or ".pptm" => ("PowerPoint", "PowerPoint.Application"),
        _ => null
    };

    /// <summary>Starts an Office app through COM; null when it is not installed (or off Windows).</summary>
    private static dynamic? StartOfficeApp(string progId)
    {
        // The OS check keeps the COM lookup to Windows. An unregistered ProgID yields null rather
        // than throwing.
        var type = OperatingSystem.IsWindows() ? Type.GetTypeFromProgID(progId) : null;
        return type is null ? null : Activator.CreateInstance(type);
    }

    /// <summary>
    /// Opens <paramref name="path"/> read-only and windowless in its Office app, runs
    /// <paramref name="work"/> on the open document, then closes it unsaved and quits the app.
    /// </summary>
    private string WithOfficeDocument(string path, string what, Func<string, dynamic, string> work)
    {
        try
        {
            if (!File.Exists(path)) return $"File not found: {path}";
            if (AppFor(path) is not (string app, string progId)) return NotOfficeFile(path, what);
            var office = StartOfficeApp(progId);
            if (office is null) return NotInstalled(app, what);
            var full = Path.GetFullPath(path);
            try
            {
                var document = app switch
                {
                    "Word" => office.Documents.Open(full, false, true),        // ConfirmConversions, ReadOnly
                    "Excel" => office.Workbooks.Open(full, 0, true),           // UpdateLinks, ReadOnly
                    _ => office.Presentations.Open(full, -1, 0, 0)             // ReadOnly, Untitled, WithWindow
                };
                // The inner finally closes the document unsaved and the outer one quits the app,
                // even when work throws. The exception then reaches the catch below after cleanup.
                try { return work(app, document); }
                finally
                {
                    // PowerPoint's Close takes no save argument.
                    if (app == "PowerPoint") document.Close();
                    else document.Close(false);
                }
            }
            finally { office.Quit(); }
        }
        catch (Exception ex) { return Fail(what, ex); }
    }

    private static string NotInstalled(string app, string what) =>
        $"Can't {what}: Microsoft {app} isn't installed on this PC. Word, Excel and PowerPoint files can still be " +
        "created and read without it.";

    private static string NotOfficeFile(string path, string what) =>
        $"Can't {what}: '{Path.GetFileName(path)}' is not a Word, Excel or PowerPoint file.";

    private string Fail(string what, Exception ex)
    {
        // The full exception goes to the log; the caller sees only its message.
        logger.LogWarning(ex, "Office tool failed to {What}", what);
        return $"Couldn't {what}: {ex.Message}";
    }

    // --- PowerPoint parts: a blank master, layout and theme, and text-box slides (16:9, in EMUs) ---

    private const int SlideWidth = 12192000;
    /// <summary>
    /// At 914400 EMUs per inch, 12192000 by 6858000 is 13.333 by 7.5 inches, a 16:9 slide.
    /// </summary>
    private const int SlideHeight = 6858000;
    private const string Ns = "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" " +
                              "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" " +
                              "xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"";
    /// <summary>
    /// This is left open on purpose: callers add their shapes, then close p:spTree and p:cSld
    /// themselves. Id 1 belongs to the group, so shapes on a slide start at 2.
    /// </summary>
    private const string EmptyTree = "<p:cSld><p:spTree><p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>";

    /// <summary>
    /// The layout id shares its number range with the master id and must differ from it, so it
    /// takes 2147483649, the next value after the master's.
    /// </summary>
    private static readonly string MasterXml =
        $"<p:sldMaster {Ns}>{EmptyTree}</p:spTree></p:cSld>" +
        "<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" " +
        "accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/>" +
        "<p:sldLayoutIdLst><p:sldLayoutId id=\"2147483649\" r:id=\"rIdLayout\"/></p:sldLayoutIdLst></p:sldMaster>";

    private static readonly string LayoutXml =
        $"<p:sldLayout {Ns} type=\"blank\">{EmptyTree}</p:spTree></p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>";

    private static readonly string ThemeXml = BuildThemeXml();

    /// <summary>
    /// The color scheme holds these twelve entries in this order. Each style list in the format
    /// scheme carries three entries, hence Three. phClr takes the color the style is applied with.
    /// </summary>
    private static string BuildThemeXml()
    {
        static string Three(string xml) => string.Concat(Enumerable.Repeat(xml, 3));
        var colors = new[] { ("dk1", "000000"), ("lt1", "FFFFFF"), ("dk2", "44546A"), ("lt2", "E7E6E6"), ("accent1", "4472C4"),
            ("accent2", "ED7D31"), ("accent3", "A5A5A5"), ("accent4", "FFC000"), ("accent5", "5B9BD5"), ("accent6", "70AD47"),
            ("hlink", "0563C1"), ("folHlink", "954F72") };
        const string fonts = "<a:latin typeface=\"Calibri\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/>";
        const string fill = "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>";
        return "<a:theme xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" name=\"QuareVo\"><a:themeElements>" +
               "<a:clrScheme name=\"QuareVo\">" + string.Concat(colors.Select(c => $"<a:{c.Item1}><a:srgbClr val=\"{c.Item2}\"/></a:{c.Item1}>")) + "</a:clrScheme>" +
               $"<a:fontScheme name=\"QuareVo\"><a:majorFont>{fonts}</a:majorFont><a:minorFont>{fonts}</a:minorFont></a:fontScheme>" +
               "<a:fmtScheme name=\"QuareVo\">" +
               $"<a:fillStyleLst>{Three(fill)}</a:fillStyleLst>" +
               $"<a:lnStyleLst>{Three($"<a:ln w=\"9525\">{fill}</a:ln>")}</a:lnStyleLst>" +
               $"<a:effectStyleLst>{Three("<a:effectStyle><a:effectLst/></a:effectStyle>")}</a:effectStyleLst>" +
               $"<a:bgFillStyleLst>{Three(fill)}</a:bgFillStyleLst>" +
               "</a:fmtScheme></a:themeElements></a:theme>";
    }

    private static string SlideXml(string title, IEnumerable<string> body) =>
        $"<p:sld {Ns}>{EmptyTree}" +
        TextBox(2, "Title", 365125, 1325563, 4000, true, [title]) +
        TextBox(3, "Body", 1825625, 4351338, 2400, false, body) +
        "</p:spTree></p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sld>";

    /// <summary>
    /// Both boxes sit 609600 EMUs from each side, so they are 12192000 - 1219200 = 10972800 wide.
    /// Sizes are in hundredths of a point: 4000 is 40 pt and 2400 is 24 pt. The title spans 365125
    /// to 1690688 and the body 1825625 to 6176963, both within the slide height. A text body needs
    /// at least one paragraph, so no lines yields one empty paragraph. Escape keeps &lt;, &amp; and
    /// quotes in the text from breaking the markup.
    /// </summary>
    private static string TextBox(int id, string name, int top, int height, int size, bool bold, IEnumerable<string> lines) =>
        $"<p:sp><p:nvSpPr><p:cNvPr id=\"{id}\" name=\"{name}\"/><p:cNvSpPr txBox=\"1\"/><p:nvPr/></p:nvSpPr>" +
        $"<p:spPr><a:xfrm><a:off x=\"609600\" y=\"{top}\"/><a:ext cx=\"{SlideWidth - 2 * 609600}\" cy=\"{height}\"/></a:xfrm>" +
        "<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr><p:txBody><a:bodyPr wrap=\"square\"/><a:lstStyle/>" +
        string.Concat(lines.DefaultIfEmpty(string.Empty).Select(line => line.Length == 0 ? "<a:p/>" :
            $"<a:p><a:r><a:rPr lang=\"en-US\" sz=\"{size}\" b=\"{(bold ? 1 : 0)}\"/><a:t>{SecurityElement.Escape(line)}</a:t></a:r></a:p>")) +
        "</p:txBody></p:sp>";

    private static void Feed(OpenXmlPart part, string xml)
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(xml));
        part.FeedData(stream);
    }
}
