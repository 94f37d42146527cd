// Stand-in for GemBox.Spreadsheet (not served by the package registry): only the members the
// add-in calls. The work is handed on to ClosedXML, so Save writes a real .xlsx workbook. Indexes
// are zero-based as in GemBox; names ("A1", "A3:C3", "1", "A") are Excel's.
using System;
using System.Collections.Generic;
using ClosedXML.Excel;

namespace GemBox.Spreadsheet
{
    public static class SpreadsheetInfo
    {
        /// <summary>
        /// The key is kept as given. The stand-in has no row limit for any key.
        /// </summary>
        internal static string LicenseKey { get; private set; }

        public static void SetLicense(string serialKey)
        {
            LicenseKey = serialKey;
        }
    }

    public enum BuiltInCellStyleName
    {
        Heading1
    }

    public enum LengthUnit
    {
        Pixel
    }

    public enum HorizontalAlignmentStyle
    {
        General,
        Left,
        Center,
        Right
    }

    public enum VerticalAlignmentStyle
    {
        Top,
        Center,
        Bottom
    }

    public enum ColorName
    {
        Black
    }

    [Flags]
    public enum MultipleBorders
    {
        None = 0,
        Top = 1,
        Bottom = 2,
        Left = 4,
        Right = 8,
        Outside = Top | Bottom | Left | Right
    }

    public enum IndividualBorder
    {
        Top,
        Bottom,
        Left,
        Right
    }

    public enum LineStyle
    {
        None,
        Thin,
        Medium
    }

    public struct SpreadsheetColor
    {
        internal XLColor Color { get; private set; }

        public static SpreadsheetColor FromArgb(int red, int green, int blue)
        {
            return new SpreadsheetColor { Color = XLColor.FromArgb(red, green, blue) };
        }

        public static SpreadsheetColor FromName(ColorName name)
        {
            return new SpreadsheetColor { Color = XLColor.Black };
        }
    }

    public class ExcelFile
    {
        private readonly XLWorkbook _workbook = new XLWorkbook();

        public ExcelFile()
        {
            Worksheets = new ExcelWorksheetCollection(_workbook);
        }

        public ExcelWorksheetCollection Worksheets { get; }

        public CellStyleCollection Styles { get; } = new CellStyleCollection();

        public void Save(string path)
        {
            _workbook.SaveAs(path);
        }
    }

    public class ExcelWorksheetCollection
    {
        private readonly XLWorkbook _workbook;

        internal ExcelWorksheetCollection(XLWorkbook workbook)
        {
            _workbook = workbook;
        }

        public ExcelWorksheet Add(string name)
        {
            return new ExcelWorksheet(_workbook.Worksheets.Add(name));
        }
    }

    public class CellStyleCollection
    {
        /// <summary>
        /// Each access gives a new unnamed style whose cells get only bold 15-point text; in GemBox
        /// the indexer returns the workbook's named built-in style.
        /// </summary>
        public CellStyle this[BuiltInCellStyleName name]
        {
            get
            {
                // Heading 1: large bold text.
                var style = new CellStyle();
                style.Font.Weight = ExcelFont.BoldWeight;
                style.Font.Size = 15;
                return style;
            }
        }
    }

    public class ExcelWorksheet
    {
        private readonly IXLWorksheet _sheet;

        internal ExcelWorksheet(IXLWorksheet sheet)
        {
            _sheet = sheet;
            Cells = new CellRange(sheet, sheet.Range(1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber));
            Rows = new RowCollection(sheet);
            Columns = new ColumnCollection(sheet);
            PrintOptions = new ExcelPrintOptions(sheet);
        }

        public CellRange Cells { get; }

        public RowCollection Rows { get; }

        public ColumnCollection Columns { get; }

        public ExcelPrintOptions PrintOptions { get; }
    }

    public class ExcelPrintOptions
    {
        private readonly IXLWorksheet _sheet;

        internal ExcelPrintOptions(IXLWorksheet sheet)
        {
            _sheet = sheet;
        }

        public int FitWorksheetWidthToPages
        {
            get => _sheet.PageSetup.PagesWide;
            set => _sheet.PageSetup.FitToPages(value, 0);
        }
    }

    public class RowCollection
    {
        private readonly IXLWorksheet _sheet;

        internal RowCollection(IXLWorksheet sheet)
        {
            _sheet = sheet;
        }

        public ExcelRow this[string name] => new ExcelRow(_sheet.Row(int.Parse(name)));
    }

    public class ExcelRow
    {
        private readonly IXLRow _row;

        internal ExcelRow(IXLRow row)
        {
            _row = row;
        }

        public CellStyle Style
        {
            get => new CellStyle(_row);
            set => value.ApplyTo(_row);
        }
    }

    public class ColumnCollection
    {
        private readonly IXLWorksheet _sheet;

        internal ColumnCollection(IXLWorksheet sheet)
        {
            _sheet = sheet;
        }

        public ExcelColumn this[string name] => new ExcelColumn(_sheet.Column(name));
    }

    public class ExcelColumn
    {
        private readonly IXLColumn _column;

        internal ExcelColumn(IXLColumn column)
        {
            _column = column;
        }

        /// <summary>
        /// Excel measures column width in characters of the default font, about 7 pixels each.
        /// </summary>
        public void SetWidth(double width, LengthUnit unit)
        {
            // The unit argument is ignored and the width is always read as pixels; GemBox converts
            // the width by the unit given.
            _column.Width = width / 7;
        }
    }

    public class CellRange
    {
        private readonly IXLWorksheet _sheet;
        private readonly IXLRange _range;

        internal CellRange(IXLWorksheet sheet, IXLRange range)
        {
            _sheet = sheet;
            _range = range;
        }

        public ExcelCell this[string name] => new ExcelCell(_sheet.Cell(name));

        public ExcelCell this[int row, int column] => new ExcelCell(_sheet.Cell(row + 1, column + 1));

        public CellRange GetSubrange(string rangeName) => new CellRange(_sheet, _sheet.Range(rangeName));

        public CellRange GetSubrange(string firstCellName, string lastCellName) =>
            new CellRange(_sheet, _sheet.Range(firstCellName, lastCellName));

        public CellStyle Style
        {
            get => new CellStyle(_range);
            set => value.ApplyTo(_range);
        }
    }

    public class ExcelCell
    {
        private readonly IXLCell _cell;

        internal ExcelCell(IXLCell cell)
        {
            _cell = cell;
        }

        /// <summary>
        /// Numbers are stored as numbers and text as text.
        /// </summary>
        public object Value
        {
            // A boolean cell reads back as text here, where GemBox gives a bool.
            get => _cell.Value.IsBlank ? null : _cell.Value.IsNumber ? _cell.Value.GetNumber() : _cell.Value.ToString();
            set
            {
                switch (value)
                {
                    case null:
                        _cell.Value = Blank.Value;
                        break;
                    case int or long or double or float or decimal:
                        _cell.Value = Convert.ToDouble(value);
                        break;
                    case bool b:
                        _cell.Value = b;
                        break;
                    // Anything else, DateTime values included, is stored as its text; GemBox
                    // stores a DateTime as a date.
                    default:
                        _cell.Value = value.ToString();
                        break;
                }
            }
        }

        public CellStyle Style
        {
            get => new CellStyle(_cell.AsRange());
            set => value.ApplyTo(_cell.AsRange());
        }
    }

    /// <summary>
    /// A style is the list of changes made to it. A style read from cells changes those cells at
    /// once; a new style changes nothing until it is assigned to cells, which replays its changes
    /// there.
    /// </summary>
    public class CellStyle
    {
        private readonly IXLRangeBase _target;
        private readonly List<Action<IXLRangeBase>> _changes = new List<Action<IXLRangeBase>>();
        private HorizontalAlignmentStyle _horizontalAlignment;
        private VerticalAlignmentStyle _verticalAlignment;
        private bool _wrapText;

        public CellStyle() : this(null)
        {
        }

        internal CellStyle(IXLRangeBase target)
        {
            _target = target;
            FillPattern = new FillPattern(this);
            Font = new ExcelFont(this);
            Borders = new CellBorders(this);
        }

        public FillPattern FillPattern { get; }

        public ExcelFont Font { get; }

        public CellBorders Borders { get; }

        public HorizontalAlignmentStyle HorizontalAlignment
        {
            get => _horizontalAlignment;
            set
            {
                _horizontalAlignment = value;
                Change(r => r.Style.Alignment.Horizontal = value switch
                {
                    HorizontalAlignmentStyle.Left => XLAlignmentHorizontalValues.Left,
                    HorizontalAlignmentStyle.Center => XLAlignmentHorizontalValues.Center,
                    HorizontalAlignmentStyle.Right => XLAlignmentHorizontalValues.Right,
                    _ => XLAlignmentHorizontalValues.General,
                });
            }
        }

        public VerticalAlignmentStyle VerticalAlignment
        {
            get => _verticalAlignment;
            set
            {
                _verticalAlignment = value;
                Change(r => r.Style.Alignment.Vertical = value switch
                {
                    VerticalAlignmentStyle.Top => XLAlignmentVerticalValues.Top,
                    VerticalAlignmentStyle.Center => XLAlignmentVerticalValues.Center,
                    _ => XLAlignmentVerticalValues.Bottom,
                });
            }
        }

        public bool WrapText
        {
            get => _wrapText;
            set
            {
                _wrapText = value;
                Change(r => r.Style.Alignment.WrapText = value);
            }
        }

        internal void Change(Action<IXLRangeBase> change)
        {
            _changes.Add(change);
            if (_target != null)
                change(_target);
        }

        internal void ApplyTo(IXLRangeBase range)
        {
            foreach (Action<IXLRangeBase> change in _changes)
                change(range);
        }
    }

    public class FillPattern
    {
        private readonly CellStyle _style;

        internal FillPattern(CellStyle style)
        {
            _style = style;
        }

        public void SetSolid(SpreadsheetColor color)
        {
            _style.Change(r => r.Style.Fill.SetPatternType(XLFillPatternValues.Solid).Fill.SetBackgroundColor(color.Color));
        }
    }

    public class ExcelFont
    {
        public const int BoldWeight = 700;
        public const int NormalWeight = 400;

        private readonly CellStyle _style;
        private SpreadsheetColor _color;
        private int _weight = NormalWeight;
        private double _size = 11;

        internal ExcelFont(CellStyle style)
        {
            _style = style;
        }

        public SpreadsheetColor Color
        {
            get => _color;
            set
            {
                _color = value;
                _style.Change(r => r.Style.Font.FontColor = value.Color);
            }
        }

        public int Weight
        {
            get => _weight;
            set
            {
                _weight = value;
                _style.Change(r => r.Style.Font.Bold = value >= BoldWeight);
            }
        }

        internal double Size
        {
            get => _size;
            set
            {
                _size = value;
                _style.Change(r => r.Style.Font.FontSize = value);
            }
        }
    }

    public class CellBorders
    {
        private readonly CellStyle _style;

        internal CellBorders(CellStyle style)
        {
            _style = style;
        }

        public CellBorder this[IndividualBorder border] => new CellBorder(_style, border);

        /// <summary>
        /// Outside draws the frame of the whole range; a single side is drawn on every cell of it.
        /// </summary>
        public void SetBorders(MultipleBorders borders, SpreadsheetColor color, LineStyle lineStyle)
        {
            XLBorderStyleValues style = CellBorder.Map(lineStyle);
            if (borders == MultipleBorders.Outside)
            {
                _style.Change(r => r.Style.Border.SetOutsideBorder(style).Border.SetOutsideBorderColor(color.Color));
                return;
            }

            foreach (IndividualBorder side in Enum.GetValues<IndividualBorder>())
            {
                if (borders.HasFlag(Enum.Parse<MultipleBorders>(side.ToString())))
                    new CellBorder(_style, side).Set(style, color.Color);
            }
        }
    }

    public class CellBorder
    {
        private readonly CellStyle _style;
        private readonly IndividualBorder _side;
        private LineStyle _lineStyle;

        internal CellBorder(CellStyle style, IndividualBorder side)
        {
            _style = style;
            _side = side;
        }

        public LineStyle LineStyle
        {
            get => _lineStyle;
            set
            {
                _lineStyle = value;
                // Setting the line style also sets this side's color to black here; in GemBox the
                // color is a separate property and keeps its value.
                Set(Map(value), XLColor.Black);
            }
        }

        internal void Set(XLBorderStyleValues style, XLColor color)
        {
            IndividualBorder side = _side;
            _style.Change(r =>
            {
                IXLBorder border = r.Style.Border;
                switch (side)
                {
                    case IndividualBorder.Top:
                        border.SetTopBorder(style).Border.SetTopBorderColor(color);
                        break;
                    case IndividualBorder.Bottom:
                        border.SetBottomBorder(style).Border.SetBottomBorderColor(color);
                        break;
                    case IndividualBorder.Left:
                        border.SetLeftBorder(style).Border.SetLeftBorderColor(color);
                        break;
                    default:
                        border.SetRightBorder(style).Border.SetRightBorderColor(color);
                        break;
                }
            });
        }

        internal static XLBorderStyleValues Map(LineStyle lineStyle) => lineStyle switch
        {
            LineStyle.Thin => XLBorderStyleValues.Thin,
            LineStyle.Medium => XLBorderStyleValues.Medium,
            _ => XLBorderStyleValues.None,
        };
    }
}
