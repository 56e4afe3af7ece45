/*
 * Writes the project and its workstations to a new .xlsx workbook with NPOI, in the layout
 * ExcelImportService reads back: labelled project rows 0 and 1, the header on row 2 and data from
 * row 3. Every material row repeats its station name, so the import rebuilds stations by grouping
 * on that name. An existing file at the path is overwritten.
 */
using System.Collections.Generic;
using System.IO;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using VIsionBomTool.Models;

namespace VIsionBomTool.Services
{
    /// <summary>
    /// BOM 导出为 Excel：工作表「BOM」，前两行是项目名称与项目编码，之后是表头和各工位的物料行。
    /// 没有物料的工位写一行只含工位名，导入时仍能还原。
    /// </summary>
    public static class ExcelExportService
    {
        public const string SheetName = "BOM";

        /// <summary>
        /// The import finds its columns by these exact texts, so renaming one here stops exported
        /// files from reading back unless the import's lookup names change too.
        /// </summary>
        public static readonly string[] Headers =
            { "工位", "序号", "存货编码", "存货名称", "规格型号", "规格说明", "最新成本", "数量", "备注" };

        /// <summary>Costs are written as handed in; the caller zeroes them while costs are hidden.</summary>
        public static void Export(string path, string projectName, string projectCode, List<Workstation> stations)
        {
            var workbook = new XSSFWorkbook();
            ISheet sheet = workbook.CreateSheet(SheetName);

            IRow nameRow = sheet.CreateRow(0);
            nameRow.CreateCell(0).SetCellValue("项目名称");
            nameRow.CreateCell(1).SetCellValue(projectName ?? string.Empty);
            IRow codeRow = sheet.CreateRow(1);
            codeRow.CreateCell(0).SetCellValue("项目编码");
            codeRow.CreateCell(1).SetCellValue(projectCode ?? string.Empty);

            InventoryFileService.WriteHeader(sheet, 2, Headers);

            // A single style shared by every cost cell shows two decimals with thousands
            // separators; the cell still holds the full value.
            ICellStyle costStyle = workbook.CreateCellStyle();
            costStyle.DataFormat = workbook.CreateDataFormat().GetFormat("#,##0.00");

            int rowIndex = 3;
            foreach (Workstation station in stations)
            {
                if (station.Materials.Count == 0)
                {
                    // Only column 0 is filled, so every other column reads empty and the import
                    // keeps the station without adding a material.
                    sheet.CreateRow(rowIndex++).CreateCell(0).SetCellValue(station.Name ?? string.Empty);
                    continue;
                }
                foreach (MaterialRow material in station.Materials)
                {
                    IRow r = sheet.CreateRow(rowIndex++);
                    r.CreateCell(0).SetCellValue(station.Name ?? string.Empty);
                    r.CreateCell(1).SetCellValue(material.LineNo);
                    r.CreateCell(2).SetCellValue(material.InvCode ?? string.Empty);
                    r.CreateCell(3).SetCellValue(material.InvName ?? string.Empty);
                    r.CreateCell(4).SetCellValue(material.InvStd ?? string.Empty);
                    r.CreateCell(5).SetCellValue(material.SpecNote ?? string.Empty);
                    ICell costCell = r.CreateCell(6);
                    // Decimals become doubles here, so digits beyond double precision are rounded
                    // in the file; quantity is written with no number format.
                    costCell.SetCellValue((double)material.LatestCost);
                    costCell.CellStyle = costStyle;
                    r.CreateCell(7).SetCellValue((double)material.Quantity);
                    r.CreateCell(8).SetCellValue(material.Remark ?? string.Empty);
                }
            }

            // Widths in 1/256 of a character, as in InventoryFileService.
            int[] widths = { 16, 6, 22, 30, 30, 26, 12, 10, 24 };
            for (int i = 0; i < widths.Length; i++)
            {
                sheet.SetColumnWidth(i, widths[i] * 256);
            }
            // Freezes rows 0 to 2, so the project rows and the header stay visible while
            // scrolling.
            sheet.CreateFreezePane(0, 3);

            // FileMode.Create truncates an existing file. The workbook is already complete in
            // memory, so a locked file fails only at this point.
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                workbook.Write(stream, false);
        }
    }
}
