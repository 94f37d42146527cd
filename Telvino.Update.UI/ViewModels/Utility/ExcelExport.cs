using System;
using System.Collections.Generic;
using System.Linq;
using GemBox.Spreadsheet;

namespace Telvino.Update.UI.ViewModels.Utility;

/// <summary>
/// The first item's runtime type sets the columns, so every item is expected to expose properties
/// with the same names; families must not be empty, because families[0] is read.
/// </summary>
public class ExcelExport
{
    public static void Generate(string projectName, List<object> families, string fileDirectory)
    {
        // Voluntary license.
        SpreadsheetInfo.SetLicense("FREE-LIMITED-KEY");

        // First we create an ExcelFile object.
        var workbook = new ExcelFile();

        // Then we create a new worksheet in it.
        var worksheet = workbook.Worksheets.Add(projectName);

        // Write values to cells.
        worksheet.Cells["A1"].Value = projectName;

        // Change row style, using the available styles.
        worksheet.Rows["1"].Style = workbook.Styles[BuiltInCellStyleName.Heading1];

        // Gets property name
        var familyHeaderRow =
            families[0].GetType().GetProperties().Select(p => p.Name).ToArray();

        worksheet.Columns["A"].SetWidth(60, LengthUnit.Pixel);

        // Set column widths
        for (var i = 1; i < familyHeaderRow.Length; i++)
        {
            worksheet.Columns[GetColumnName(i)].SetWidth(15, LengthUnit.Pixel);
        }

        // Property Names
        for (var i = 0; i < familyHeaderRow.Length; i++)
        {
            // Row index 2 is sheet row 3, which leaves row 2 empty between the title and the
            // header.
            worksheet.Cells[2, i].Value = familyHeaderRow[i];
        }

        // style 'header row'
        var cellStyleHeader = new CellStyle();

        cellStyleHeader.HorizontalAlignment = HorizontalAlignmentStyle.Center;
        cellStyleHeader.VerticalAlignment = VerticalAlignmentStyle.Center;
        cellStyleHeader.FillPattern.SetSolid(SpreadsheetColor.FromArgb(225, 225, 225));
        cellStyleHeader.Font.Color = SpreadsheetColor.FromName(ColorName.Black);
        cellStyleHeader.Font.Weight = ExcelFont.BoldWeight; // Bold text
        cellStyleHeader.WrapText = true;
        cellStyleHeader.Borders.SetBorders(
            MultipleBorders.Top | MultipleBorders.Right,
            SpreadsheetColor.FromName(ColorName.Black),
            LineStyle.Thin);

        // Column names cover header indexes only up to 701.
        var lastCell = GetColumnName(familyHeaderRow.Length - 1);
        worksheet.Cells.GetSubrange($"A3:{lastCell}3").Style = cellStyleHeader;

        // Add data rows with alternating row shading
        for (var i = 0; i < families.Count(); i++)
        {
            for (var j = 0; j < familyHeaderRow.Length; j++)
            {
                // Data starts at sheet row 4, one row below the header; the border range below
                // relies on this offset.
                var cell = worksheet.Cells[i + 3, j];

                var cellValue = GetAttributeByName(families[i], familyHeaderRow[j]);
                cell.Value = cellValue;

                // Write the 'Count' column as a number
                if (familyHeaderRow[j].ToLower() == "count")
                {
                    int count;
                    // A value that does not parse, including the empty string written for a null
                    // property, leaves count at 0, so the cell shows 0 rather than blank.
                    int.TryParse(cellValue, out count);
                    cell.Value = count;
                }

                // Add border
                cell.Style.Borders[IndividualBorder.Right].LineStyle = LineStyle.Thin;

                // Alternate row formatting
                if (i % 2 == 0)
                {
                    cell.Style.FillPattern.SetSolid(SpreadsheetColor.FromArgb(245, 245, 245));
                }

                // Center align the first column
                if (j == 0)
                {
                    cell.Style.HorizontalAlignment = HorizontalAlignmentStyle.Center;
                }
            }
        }

        // The last data row is families.Count() + 3; for 10 items the outer border covers A4 down
        // to row 13.
        worksheet.Cells.GetSubrange("A4", $"{GetColumnName(familyHeaderRow.Length - 1)}{families.Count() + 3}")
            .Style.Borders.SetBorders(
                MultipleBorders.Outside,
                SpreadsheetColor.FromName(ColorName.Black),
                LineStyle.Medium);

        // This runs after the header style was assigned, so these medium top, left and right
        // borders replace the thin ones set in that style.
        worksheet.Cells.GetSubrange("A3", GetColumnName(familyHeaderRow.Length - 1) + "3").Style.Borders.SetBorders(
            MultipleBorders.Top | MultipleBorders.Left |
            MultipleBorders.Right,
            SpreadsheetColor.FromName(ColorName.Black),
            LineStyle.Medium);

        // Set printing options
        worksheet.PrintOptions.FitWorksheetWidthToPages = 1;

        // Save the file
        var saveDir = fileDirectory + "\\" + projectName + "- BOM sheet.xlsx";

        workbook.Save(saveDir);
    }

    /// <summary>
    ///     Excel names columns with the letters A-Z, after that it adds a leading letter
    ///     to the column name (AA, AB, ...), this method does the same
    /// </summary>
    /// <param name="index">zero-based index of the column to name</param>
    /// <returns>The name of that column</returns>
    private static string GetColumnName(int index)
    {
        var result = "";
        // Handle columns beyond Z (AA, AB, etc.)
        if (index >= "ABCDEFGHIJKLMNOPQRSTUVWXYZ".Length)
        {
            // Two-letter names only: for index 26, 26/26-1 = 0 gives "A" and 26%26 gives "A", so
            // "AA". This works up to index 701 ("ZZ"); no third letter is ever added.
            result += "ABCDEFGHIJKLMNOPQRSTUVWXYZ"[(index / "ABCDEFGHIJKLMNOPQRSTUVWXYZ".Length) - 1];
        }

        result += "ABCDEFGHIJKLMNOPQRSTUVWXYZ"[index % "ABCDEFGHIJKLMNOPQRSTUVWXYZ".Length];
        return result;
    }

    /// <summary>
    ///     Reads the named property of an object as text, or an empty string if it has no value.
    /// </summary>
    private static string GetAttributeByName(object obj, string name)
    {
        var prop = obj.GetType().GetProperties().FirstOrDefault(p => p.Name == name);

        // The property is read a second time for the text, so its getter runs twice for each
        // non-null value.
        return prop?.GetValue(obj) != null ? prop.GetValue(obj).ToString() : "";
    }
}
