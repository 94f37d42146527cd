/*
 * Tests ExcelExport, BOMZipArchive and BOMExportFamilyItem against files in a per-test temp folder
 * that Dispose removes. The spreadsheet test builds rows as objects of a run-time class and fills
 * their properties by reflection. The archive test writes three small files and decodes the base64
 * zip it gets back. The matching test compares items built from a name, a hanger flag and a
 * parameter dictionary.
 */
using System.IO.Compression;
using ClosedXML.Excel;
using Telvino.Update.UI.ViewModels.Utility;
using Xunit;

namespace Telvino.Tests.UI;

/// <summary>
/// The files of a BOM export: the spreadsheet of the generated table and the zip sent or saved.
/// </summary>
public class BOMExportTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void SpreadsheetHoldsTitleHeaderAndOneRowPerFamily()
    {
        // Rows are made as the BOM table makes them: a class made at run time, names with spaces.
        var builder = new BOMExportFamilyClassBuilder("BOMExportFamily");
        string[] columns = { "Name", "Count", "Channel Length Row 1" };
        // Every column is typed as string, Count included.
        Type[] types = Enumerable.Repeat(typeof(string), columns.Length).ToArray();
        var rows = new List<object>();
        foreach (var (name, count, length) in new[] { ("Trapeze: 24\"", "3", "2' - 0\""), ("Clamp: 1\"", "12", null) })
        {
            // Each CreateObject call gives a new instance. Properties are then looked up by the
            // column names, spaces and all.
            object row = builder.CreateObject(columns, types);
            row.GetType().GetProperty("Name")!.SetValue(row, name);
            row.GetType().GetProperty("Count")!.SetValue(row, count);
            row.GetType().GetProperty("Channel Length Row 1")!.SetValue(row, length);
            rows.Add(row);
        }

        ExcelExport.Generate("Site", rows, _folder);

        // The path is built with a backslash, as on Windows.
        using var workbook = new XLWorkbook(_folder + "\\Site- BOM sheet.xlsx");
        IXLWorksheet sheet = workbook.Worksheet("Site");
        // Title in A1, headers in row 3, data from row 4. Two families therefore end at row 5.
        Assert.Equal("Site", sheet.Cell("A1").GetString());
        Assert.Equal(columns, new[] { "A3", "B3", "C3" }.Select(c => sheet.Cell(c).GetString()));
        Assert.Equal("Trapeze: 24\"", sheet.Cell("A4").GetString());
        // Count was set as text but reads back as a number.
        Assert.Equal(3, sheet.Cell("B4").GetDouble());
        Assert.Equal(12, sheet.Cell("B5").GetDouble());
        Assert.Equal("2' - 0\"", sheet.Cell("C4").GetString());
        // A null value leaves the cell empty.
        Assert.Equal("", sheet.Cell("C5").GetString());
        Assert.Equal(5, sheet.LastRowUsed()!.RowNumber());
    }

    [Fact]
    public void ArchiveHoldsOnlyTheSpreadsheetsAndPdfs()
    {
        foreach (string file in new[] { "Site- BOM sheet.xlsx", "Trapeze.pdf", "notes.txt" })
            File.WriteAllText(Path.Combine(_folder, file), file);

        // notes.txt is written too, so the assert below shows it was left out.
        string base64 = BOMZipArchive.CreateArchiveBase64(_folder, "Site");

        using var archive = new ZipArchive(new MemoryStream(Convert.FromBase64String(base64)));
        // Entries carry bare file names, without the folder.
        Assert.Equal(new[] { "Site- BOM sheet.xlsx", "Trapeze.pdf" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n));
        using var reader = new StreamReader(archive.GetEntry("Trapeze.pdf")!.Open());
        Assert.Equal("Trapeze.pdf", reader.ReadToEnd());
    }

    [Fact]
    public void FamiliesMatchOnNameKindAndEveryParameter()
    {
        // Count is fixed at 1 and the fourth argument is left empty, so only the name, kind and
        // parameters vary.
        BOMExportFamilyItem Item(string name, bool hanger, params (string Key, string Value)[] parameters) =>
            new(name, 1, hanger, new(), parameters.ToDictionary(p => p.Key, p => p.Value));

        var trapeze = Item("Trapeze", true, ("Width", "24\""), ("Rod Length", "2'"));

        // Parameter order does not matter. A changed value, a missing or renamed parameter,
        // another name or another hanger flag each breaks the match.
        Assert.True(trapeze.IsMatching(Item("Trapeze", true, ("Rod Length", "2'"), ("Width", "24\""))));
        Assert.False(trapeze.IsMatching(Item("Trapeze", true, ("Width", "24\""), ("Rod Length", "3'"))));
        Assert.False(trapeze.IsMatching(Item("Trapeze", true, ("Width", "24\""))));
        Assert.False(trapeze.IsMatching(Item("Trapeze", true, ("Width", "24\""), ("Rod Size", "2'"))));
        Assert.False(trapeze.IsMatching(Item("Clamp", true, ("Width", "24\""), ("Rod Length", "2'"))));
        Assert.False(trapeze.IsMatching(Item("Trapeze", false, ("Width", "24\""), ("Rod Length", "2'"))));
    }
}
