/*
 * Reads and writes the inventory catalog as an Excel workbook through NPOI. Export writes one
 * styled header row, then one row per suggestion, with cost as a formatted number. Import opens
 * the first sheet and looks for a header row in the first 21 rows. It maps columns by their header
 * text and collects the data rows keyed by code. It returns the items sorted by code, together
 * with its error messages and a duplicate count. The helpers that open the first sheet, write a
 * header and read a cell are internal rather than private.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using VIsionBomTool.Models;

namespace VIsionBomTool.Services
{
    /// <summary>导入的结果。单行失败不拖垮整批，错误随结果一起带回来。</summary>
    public sealed class InventoryImportResult
    {
        /// <summary>
        /// Holds one entry per distinct code, because Import fills it from a dictionary keyed by
        /// code.
        /// </summary>
        public List<InventorySuggestion> Items { get; } = new List<InventorySuggestion>();
        public List<string> Errors { get; } = new List<string>();
        /// <summary>
        /// Counts the rows that replaced an earlier row with the same code.
        /// </summary>
        public int DuplicateCount { get; set; }
    }

    /// <summary>存货档案的「本地文件」数据源。</summary>
    public static class InventoryFileService
    {
        private const string SheetName = "存货档案";

        /// <summary>导出当前的候选档案，方便把改过的清单再喂回来。</summary>
        public static void Export(string path, IEnumerable<InventorySuggestion> items)
        {
            // The output is always written in the .xlsx format (XSSF), whatever extension path
            // has.
            var workbook = new XSSFWorkbook();
            ISheet sheet = workbook.CreateSheet(SheetName);

            ICellStyle numberStyle = workbook.CreateCellStyle();
            // Only one style is created and all cost cells share it; styles belong to the whole
            // workbook.
            numberStyle.DataFormat = workbook.CreateDataFormat().GetFormat("#,##0.00");

            string[] headers = { "存货编码", "存货名称", "规格型号", "规格说明", "最新成本" };
            WriteHeader(sheet, 0, headers);

            int row = 1;
            foreach (InventorySuggestion item in items)
            {
                IRow r = sheet.CreateRow(row++);
                r.CreateCell(0).SetCellValue(item.InvCode ?? string.Empty);
                r.CreateCell(1).SetCellValue(item.InvName ?? string.Empty);
                r.CreateCell(2).SetCellValue(item.InvStd ?? string.Empty);
                r.CreateCell(3).SetCellValue(item.SpecNote ?? string.Empty);
                ICell costCell = r.CreateCell(4);
                // The decimal is converted to double, the only numeric type a cell holds.
                costCell.SetCellValue((double)item.LatestCost);
                costCell.CellStyle = numberStyle;
            }

            // Widths are given in 1/256 of a character, so 6144 is 24 characters wide.
            sheet.SetColumnWidth(0, 6144);
            sheet.SetColumnWidth(1, 8704);
            sheet.SetColumnWidth(2, 9728);
            sheet.SetColumnWidth(3, 8192);
            sheet.SetColumnWidth(4, 3584);
            // Freezes the first row so the header stays visible while scrolling.
            sheet.CreateFreezePane(0, 1);

            // FileMode.Create replaces an existing file; the workbook is complete in memory before
            // anything is written.
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                workbook.Write(stream, false);
        }

        /// <summary>
        /// 导入。列按表头文字确定，不按位置：少一列、顺序不同都认得。
        /// </summary>
        public static InventoryImportResult Import(string path)
        {
            var result = new InventoryImportResult();
            // A missing or unreadable file throws out of OpenFirstSheet and is not caught here;
            // only a workbook with no sheets becomes an error entry.
            ISheet sheet = OpenFirstSheet(path);
            if (sheet == null)
            {
                result.Errors.Add("文件中没有工作表。");
                return result;
            }

            int headerRow = FindHeaderRow(sheet);
            if (headerRow < 0)
            {
                result.Errors.Add("未找到表头，请确认包含「存货编码」列。");
                return result;
            }

            ColumnMap map = MapColumns(sheet.GetRow(headerRow));

            var byCode = new Dictionary<string, InventorySuggestion>(StringComparer.OrdinalIgnoreCase);
            // LastRowNum is the zero-based index of the last row, so the bound is inclusive.
            for (int r = headerRow + 1; r <= sheet.LastRowNum; r++)
            {
                IRow row = sheet.GetRow(r);
                if (row == null) continue;
                string code = ReadText(row, map.Code).Trim();
                // Rows with an empty code are skipped without an error, which also covers blank
                // and trailing rows.
                if (code.Length == 0) continue;

                // A column is -1 when no header names it, e.g. Spec when none contains "说明". It is
                // then left empty rather than read from a guessed column.
                string name = map.Name >= 0 ? ReadText(row, map.Name).Trim() : string.Empty;
                string std = map.Std >= 0 ? ReadText(row, map.Std).Trim() : string.Empty;
                string spec = map.Spec >= 0 ? ReadText(row, map.Spec).Trim() : string.Empty;
                decimal cost = map.Cost >= 0 ? ReadDecimal(row, map.Cost) : 0;
                // ReadDecimal returns -1 for text it cannot parse, and that value is turned into a
                // message and a cost of 0. r is zero-based, so r = 4 is reported as row 5,
                // matching the row number Excel shows.
                if (cost < 0)
                {
                    result.Errors.Add("第 " + (r + 1) + " 行成本格式不正确，已按 0 处理。");
                    cost = 0;
                }

                // The count only rises on the second and later rows with a code, compared
                // case-insensitively; the dictionary keeps the last one.
                if (byCode.ContainsKey(code)) result.DuplicateCount++;
                // 同编码以后出现的为准。
                byCode[code] = InventorySuggestion.Create(code, name, std, spec, cost);
            }

            // Sorted by code, because the dictionary's enumeration order is not defined.
            result.Items.AddRange(byCode.Values.OrderBy(x => x.InvCode, StringComparer.OrdinalIgnoreCase));
            return result;
        }

        // ---------------- helpers ----------------

        /// <summary>The first sheet of the workbook (also for the BOM import), or null when it has none.</summary>
        internal static ISheet OpenFirstSheet(string path)
        {
            IWorkbook workbook;
            // FileShare.ReadWrite lets the file be read while another program has it open for
            // writing. WorkbookFactory detects from the content whether it is .xls or .xlsx.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                workbook = WorkbookFactory.Create(stream);

            // Only the first sheet is ever read; any later sheets are ignored.
            return workbook.NumberOfSheets > 0 ? workbook.GetSheetAt(0) : null;
        }

        /// <summary>Writes a bold white-on-teal header row (also used by the BOM export).</summary>
        internal static void WriteHeader(ISheet sheet, int rowIndex, string[] headers)
        {
            IWorkbook workbook = sheet.Workbook;
            // A new style and a new font are added to the workbook on each call.
            ICellStyle headStyle = workbook.CreateCellStyle();
            IFont headFont = workbook.CreateFont();
            headFont.IsBold = true;
            headFont.Color = IndexedColors.White.Index;
            headStyle.SetFont(headFont);
            headStyle.FillPattern = FillPattern.SolidForeground;
            headStyle.FillForegroundColor = IndexedColors.Teal.Index;
            headStyle.Alignment = HorizontalAlignment.Center;
            headStyle.VerticalAlignment = VerticalAlignment.Center;

            IRow head = sheet.CreateRow(rowIndex);
            head.HeightInPoints = 22;
            for (int i = 0; i < headers.Length; i++)
            {
                ICell cell = head.CreateCell(i);
                cell.SetCellValue(headers[i]);
                cell.CellStyle = headStyle;
            }
        }

        private static int FindHeaderRow(ISheet sheet)
        {
            // Scans rows 0 to 20, or fewer if the sheet is shorter. The first row with any cell
            // containing 编码 wins, even a title row above the real header.
            int limit = Math.Min(sheet.LastRowNum, 20);
            for (int r = 0; r <= limit; r++)
            {
                IRow row = sheet.GetRow(r);
                if (row == null) continue;
                // LastCellNum is one past the last cell index, and -1 for a row without cells, so
                // this loop visits every cell or none.
                for (int c = 0; c < row.LastCellNum; c++)
                {
                    string text = ReadText(row, c);
                    if (text.IndexOf("编码", StringComparison.Ordinal) >= 0) return r;
                }
            }
            return -1;
        }

        /// <summary>
        /// Holds zero-based column indexes, with -1 for a column that was not found.
        /// </summary>
        private sealed class ColumnMap
        {
            public int Code { get; set; }
            public int Name { get; set; }
            public int Std { get; set; }
            public int Spec { get; set; }
            public int Cost { get; set; }
        }

        private static ColumnMap MapColumns(IRow header)
        {
            // A column whose header text is not recognised stays -1 and reads as empty; no
            // position is guessed for it.
            var map = new ColumnMap { Code = 0, Name = -1, Std = -1, Spec = -1, Cost = -1 };
            // The tests run in order for each cell, so "规格说明" maps to Spec before the 规格 test can
            // claim it, while "规格型号" maps to Std. A later header matching the same word replaces
            // an earlier one.
            for (int c = 0; c < header.LastCellNum; c++)
            {
                string text = ReadText(header, c);
                if (text.IndexOf("编码", StringComparison.Ordinal) >= 0) map.Code = c;
                else if (text.IndexOf("名称", StringComparison.Ordinal) >= 0) map.Name = c;
                else if (text.IndexOf("说明", StringComparison.Ordinal) >= 0) map.Spec = c;
                else if (text.IndexOf("规格", StringComparison.Ordinal) >= 0) map.Std = c;
                else if (text.IndexOf("成本", StringComparison.Ordinal) >= 0 || text.IndexOf("单价", StringComparison.Ordinal) >= 0)
                    map.Cost = c;
            }
            return map;
        }

        internal static string ReadText(IRow row, int column)
        {
            ICell cell = row.GetCell(column);
            if (cell == null) return string.Empty;
            // A formula cell reads as the result it last computed, not as its formula text.
            CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
            // Numbers are formatted with the invariant culture, so a code stored as a number reads
            // as its digits, such as "1001". A date cell reads as its numeric serial value.
            if (type == CellType.Numeric)
                return cell.NumericCellValue.ToString(CultureInfo.InvariantCulture);
            // Boolean, blank and error cells fall back to the cell's own ToString.
            return type == CellType.String ? cell.StringCellValue : cell.ToString() ?? string.Empty;
        }

        internal static decimal ReadDecimal(IRow row, int column)
        {
            ICell cell = row.GetCell(column);
            if (cell == null) return 0;
            // A formula cell reads as the result it last computed, not as its formula text.
            CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
            // Numeric cells skip text parsing and are cast directly.
            if (type == CellType.Numeric) return (decimal)cell.NumericCellValue;

            // Commas are removed before parsing, so "1,234.50" becomes 1234.50. The current
            // culture is tried first, then the invariant culture.
            string text = ReadText(row, column).Replace(",", string.Empty).Trim();
            if (text.Length == 0) return 0;
            if (!decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out decimal value)
                && !decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                return -1;
            return value;
        }
    }
}
