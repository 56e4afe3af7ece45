/*
 * Reads a BOM workbook back into workstations and material rows. Import scans the top of the first
 * sheet for the project labels and a header row and maps header text to column index. It then
 * walks the rows below, grouping them into stations by name in the order each name first appears.
 * A bad number adds a message to Errors and reading continues; a missing sheet, a missing header
 * or an empty result ends with no stations.
 */
using System;
using System.Collections.Generic;
using NPOI.SS.UserModel;
using VIsionBomTool.Models;

namespace VIsionBomTool.Services
{
    /// <summary>BOM 导入的结果：工位按文件中首次出现的顺序排列。</summary>
    public sealed class ImportResult
    {
        /// <summary>
        /// Errors can be non-empty while Stations is filled, because a bad number adds a message
        /// yet keeps its row.
        /// </summary>
        public List<string> Errors { get; } = new List<string>();
        public List<Workstation> Stations { get; } = new List<Workstation>();
        public string ProjectName { get; set; } = string.Empty;
        public string ProjectCode { get; set; } = string.Empty;
    }

    /// <summary>读取 ExcelExportService 写出的 BOM 文件。列按表头文字确定，不按位置。</summary>
    public static class ExcelImportService
    {
        public static ImportResult Import(string path)
        {
            var result = new ImportResult();
            ISheet sheet = InventoryFileService.OpenFirstSheet(path);
            if (sheet == null)
            {
                result.Errors.Add("文件中没有工作表。");
                return result;
            }

            // Project info sits in the rows above the header; the header is the first row (of the
            // first 21) that holds 工位 and 存货编码.
            int headerRow = -1;
            Dictionary<string, int> columns = null;
            // Label reading and header detection share this loop, so a project row placed below
            // the header is never read.
            for (int r = 0; r <= Math.Min(sheet.LastRowNum, 20) && headerRow < 0; r++)
            {
                IRow row = sheet.GetRow(r);
                if (row == null) continue;
                string label = InventoryFileService.ReadText(row, 0).Trim();
                if (label == "项目名称") result.ProjectName = InventoryFileService.ReadText(row, 1).Trim();
                else if (label == "项目编码") result.ProjectCode = InventoryFileService.ReadText(row, 1).Trim();

                var found = new Dictionary<string, int>();
                for (int c = 0; c < row.LastCellNum; c++)
                {
                    // A repeated header text keeps the rightmost column, and empty cells map "" to
                    // an index that no lookup asks for.
                    found[InventoryFileService.ReadText(row, c).Trim()] = c;
                }
                if (found.ContainsKey("工位") && found.ContainsKey("存货编码"))
                {
                    headerRow = r;
                    columns = found;
                }
            }
            if (headerRow < 0)
            {
                result.Errors.Add("未找到表头，请确认包含「工位」和「存货编码」列。");
                return result;
            }

            var byName = new Dictionary<string, Workstation>();
            // Every row down to the last one is read; null rows and rows without a station name
            // are skipped.
            for (int r = headerRow + 1; r <= sheet.LastRowNum; r++)
            {
                IRow row = sheet.GetRow(r);
                if (row == null) continue;
                string stationName = Text(row, columns, "工位");
                if (stationName.Length == 0) continue;

                Workstation station;
                if (!byName.TryGetValue(stationName, out station))
                {
                    // Each import makes new Ids, so importing the same file twice gives stations
                    // with different Ids; SortOrder follows first appearance: 0, 1, 2 and so on.
                    station = new Workstation { Id = Guid.NewGuid().ToString("N"), Name = stationName, SortOrder = result.Stations.Count };
                    byName.Add(stationName, station);
                    result.Stations.Add(station);
                }

                string code = Text(row, columns, "存货编码");
                var material = new MaterialRow
                {
                    InvCode = code,
                    InvName = Text(row, columns, "存货名称"),
                    InvStd = Text(row, columns, "规格型号"),
                    SpecNote = Text(row, columns, "规格说明"),
                    Remark = Text(row, columns, "备注"),
                    IsManual = code.Length == 0
                };
                // A row that holds only the station's name keeps an empty station.
                if (code.Length == 0 && material.InvName.Length == 0 && material.InvStd.Length == 0
                    && material.SpecNote.Length == 0 && material.Remark.Length == 0
                    && Text(row, columns, "最新成本").Length == 0 && Text(row, columns, "数量").Length == 0)
                {
                    continue;
                }
                material.LatestCost = Number(row, columns, "最新成本", r, result);
                material.Quantity = Number(row, columns, "数量", r, result);
                // LineNo is renumbered from 1 within each station in file order; the file's 序号
                // column is never read.
                material.LineNo = station.Materials.Count + 1;
                station.Materials.Add(material);
            }
            // A file with the header alone must not clear the project's workstations.
            if (result.Stations.Count == 0)
            {
                result.Errors.Add("文件中没有 BOM 数据。");
            }
            return result;
        }

        /// <summary>
        /// An absent column reads as empty, so optional columns such as 备注 may be missing; every
        /// value is trimmed.
        /// </summary>
        private static string Text(IRow row, Dictionary<string, int> columns, string header)
        {
            int column;
            return columns.TryGetValue(header, out column) ? InventoryFileService.ReadText(row, column).Trim() : string.Empty;
        }

        /// <summary>A value that cannot be read adds the row's error and reads 0, as the inventory import does.</summary>
        private static decimal Number(IRow row, Dictionary<string, int> columns, string header, int rowIndex, ImportResult result)
        {
            int column;
            // An absent column gives 0 and adds no error.
            if (!columns.TryGetValue(header, out column)) return 0;
            decimal value = InventoryFileService.ReadDecimal(row, column);
            // Any negative result counts as unreadable, so a negative number typed in the cell is
            // also reported and replaced by 0.
            if (value < 0)
            {
                // The message uses 1-based row numbers as Excel shows them: sheet row index 5 is
                // reported as 第 6 行.
                result.Errors.Add("第 " + (rowIndex + 1) + " 行" + header + "格式不正确，已按 0 处理。");
                value = 0;
            }
            return value;
        }
    }
}
