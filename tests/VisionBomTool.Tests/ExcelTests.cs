/*
 * Tests the spreadsheet services: InventoryFileService for the inventory list, and
 * ExcelExportService with ExcelImportService for the workstation BOM. Each test gets a workbook in
 * one of two ways: the service's own export, or the Sheet helper, which writes hand-made rows.
 * Every file goes under the folder that TestHome.Fresh gives this instance. The test then imports
 * the file and checks the parsed items, the error messages that name a row, and the counts. Sheet
 * stores each formula's result in the file, so the computed-cost case can be read without errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using VIsionBomTool.Models;
using VIsionBomTool.Services;
using Xunit;

namespace VisionBomTool.Tests
{
    /// <summary>The inventory file and the BOM file.</summary>
    public sealed class ExcelTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test writes into its own fresh folder
        /// and no file names collide.
        /// </summary>
        private readonly string _home = TestHome.Fresh();

        /// <summary>Writes a one-sheet workbook of text cells, or of formulas for "=..."; a null cell is left out.</summary>
        private string Sheet(params string[][] rows)
        {
            var workbook = new XSSFWorkbook();
            ISheet sheet = workbook.CreateSheet("Sheet1");
            // Array r becomes zero-based sheet row r, so the third array is row 3 to a user; the
            // import errors count rows this way.
            for (int r = 0; r < rows.Length; r++)
            {
                IRow row = sheet.CreateRow(r);
                for (int c = 0; c < rows[r].Length; c++)
                {
                    // A null entry leaves the cell missing entirely, which is not the same as an
                    // empty-string cell.
                    if (rows[r][c] == null) continue;
                    // SetCellFormula takes the formula without its leading "=", so "=2*1.25" is
                    // stored as the formula 2*1.25.
                    if (rows[r][c].StartsWith("=")) row.CreateCell(c).SetCellFormula(rows[r][c].Substring(1));
                    else row.CreateCell(c).SetCellValue(rows[r][c]);
                }
            }
            // Stores each formula's result in the file, as a spreadsheet program does on save.
            XSSFFormulaEvaluator.EvaluateAllFormulaCells(workbook);
            // A random name lets one test write several sheets; the header test writes three.
            string path = Path.Combine(_home, Guid.NewGuid().ToString("N") + ".xlsx");
            using (var stream = File.Create(path)) workbook.Write(stream, false);
            return path;
        }

        [Fact]
        public void InventoryFileRoundTrips()
        {
            string path = Path.Combine(_home, "inventory.xlsx");
            // The second item has empty spec fields and a cost below one, so blank text and small
            // decimals are both checked on the way back.
            InventoryFileService.Export(path, new[]
            {
                InventorySuggestion.Create("CAM-001", "相机", "5MP", "全局快门", 1850.55m),
                InventorySuggestion.Create("M3", "螺母", "", "", 0.05m)
            });

            InventoryImportResult result = InventoryFileService.Import(path);

            Assert.Empty(result.Errors);
            InventorySuggestion camera = result.Items[0];
            // The expected Category is the part of the code before its hyphen: CAM for CAM-001.
            Assert.Equal(("CAM-001", "相机", "5MP", "全局快门", 1850.55m, "CAM"),
                (camera.InvCode, camera.InvName, camera.InvStd, camera.SpecNote, camera.LatestCost, camera.Category));
            Assert.Equal(("M3", 0.05m), (result.Items[1].InvCode, result.Items[1].LatestCost));
        }

        [Fact]
        public void InventoryColumnsAreFoundByHeaderText()
        {
            // The headers are out of order, and the cost column is headed 单价 here but 最新成本 below,
            // so columns must be matched by header text rather than by position.
            string path = Sheet(
                new[] { "单价", "规格说明", "存货名称", "规格型号", "存货编码" },
                new[] { "2.5", "说明一", "名称一", "型号一", "B-1" },
                new[] { "abc", "", "名称二", "", "A-1" },
                new[] { "3", "说明三", "名称三", "型号三", "B-1" });

            InventoryImportResult result = InventoryFileService.Import(path);

            // B-1 comes first in the sheet but the result is sorted by code, and its two rows
            // merge into one item, which DuplicateCount records as 1.
            Assert.Equal(new[] { "A-1", "B-1" }, result.Items.Select(i => i.InvCode).ToArray());
            Assert.Equal(1, result.DuplicateCount);
            // The later B-1 row wins.
            InventorySuggestion b = result.Items[1];
            Assert.Equal(("名称三", "型号三", "说明三", 3m), (b.InvName, b.InvStd, b.SpecNote, b.LatestCost));
            Assert.Equal(0m, result.Items[0].LatestCost);
            // The "abc" cost sits in the third sheet row (the header is row 1), so the message
            // names row 3 and the cost becomes 0.
            Assert.Equal("第 3 行成本格式不正确，已按 0 处理。", Assert.Single(result.Errors));

            // An exported file without its 规格型号 column, with costs computed by formulas.
            InventoryImportResult computed = InventoryFileService.Import(Sheet(
                new[] { "存货编码", "存货名称", "规格说明", "最新成本" },
                new[] { "C-1", "名称", "说明", "=2*1.25" }));
            Assert.Empty(computed.Errors);
            InventorySuggestion c1 = computed.Items.Single();
            // A missing 规格型号 column gives an empty InvStd and no error, and the formula cost is
            // read as its stored result, 2.5.
            Assert.Equal(("", "说明", 2.5m), (c1.InvStd, c1.SpecNote, c1.LatestCost));

            // Neither header is 存货编码, so no header row is found and nothing is imported.
            InventoryImportResult noHeader = InventoryFileService.Import(Sheet(new[] { "名称", "规格" }, new[] { "x", "y" }));
            Assert.Empty(noHeader.Items);
            Assert.Equal("未找到表头，请确认包含「存货编码」列。", Assert.Single(noHeader.Errors));
        }

        [Fact]
        public void BomExportImportRoundTrips()
        {
            var first = new Workstation { Id = "a", Name = "上料工位", SortOrder = 0 };
            first.Materials.Add(new MaterialRow { LineNo = 1, InvCode = "CAM-001", InvName = "相机", InvStd = "5MP", SpecNote = "全局快门", LatestCost = 1850.55m, Quantity = 2m, Remark = "主相机" });
            // A manual row with an empty code checks that IsManual and blank codes survive export.
            first.Materials.Add(new MaterialRow { LineNo = 2, InvCode = "", InvName = "支架", LatestCost = 0m, Quantity = 1.5m, IsManual = true });
            // The station with no materials checks that empty stations are still written and read
            // back.
            var empty = new Workstation { Id = "b", Name = "空工位", SortOrder = 1 };
            var last = new Workstation { Id = "c", Name = "下料工位", SortOrder = 2 };
            last.Materials.Add(new MaterialRow { LineNo = 1, InvCode = "M3", InvName = "螺母", Quantity = 8m });
            string path = Path.Combine(_home, "bom.xlsx");

            ExcelExportService.Export(path, "视觉检测线", "P-001", new List<Workstation> { first, empty, last });
            ImportResult result = ExcelImportService.Import(path);

            Assert.Empty(result.Errors);
            Assert.Equal(("视觉检测线", "P-001"), (result.ProjectName, result.ProjectCode));
            // Stations come back in file order, and SortOrder is given again by position: 0, 1, 2.
            Assert.Equal(new[] { "上料工位", "空工位", "下料工位" }, result.Stations.Select(s => s.Name).ToArray());
            Assert.Equal(new[] { 0, 1, 2 }, result.Stations.Select(s => s.SortOrder).ToArray());
            Assert.Empty(result.Stations[1].Materials);
            MaterialRow camera = result.Stations[0].Materials[0];
            Assert.Equal((1, "CAM-001", "相机", "5MP", "全局快门", 1850.55m, 2m, "主相机", false),
                (camera.LineNo, camera.InvCode, camera.InvName, camera.InvStd, camera.SpecNote, camera.LatestCost, camera.Quantity, camera.Remark, camera.IsManual));
            MaterialRow bracket = result.Stations[0].Materials[1];
            // IsManual survives, so the exported file must carry that flag.
            Assert.Equal((2, "支架", 1.5m, true), (bracket.LineNo, bracket.InvName, bracket.Quantity, bracket.IsManual));
            Assert.Equal(8m, result.Stations[2].Materials.Single().Quantity);
        }

        [Fact]
        public void BomImportReportsBadNumbersMissingHeaderAndNoRows()
        {
            // Row 1 holds the 项目名称 label with the project name beside it, row 2 is the BOM header,
            // and "两个" is not a number.
            string path = Sheet(
                new[] { "项目名称", "线体" },
                new[] { "工位", "存货编码", "数量", "存货名称" },
                new[] { "工位 1", "M3", "两个", "螺母" },
                new[] { "工位 1", "M4", "3", "螺母" });

            ImportResult result = ExcelImportService.Import(path);

            // The project name is the cell to the right of the 项目名称 label.
            Assert.Equal("线体", result.ProjectName);
            Assert.Equal("第 3 行数量格式不正确，已按 0 处理。", Assert.Single(result.Errors));
            // Both rows name 工位 1, so they form one station, and the bad quantity is kept as 0
            // rather than dropped.
            Assert.Equal(new[] { 0m, 3m }, result.Stations.Single().Materials.Select(m => m.Quantity).ToArray());

            // With no 工位/存货编码 header row, one error is reported and no stations are built; the
            // message text is not pinned here.
            ImportResult noHeader = ExcelImportService.Import(Sheet(new[] { "项目名称", "线体" }, new[] { "M3", "2" }));
            Assert.Single(noHeader.Errors);
            Assert.Empty(noHeader.Stations);

            // A header with no rows under it is an error of its own, not an empty success.
            ImportResult headerOnly = ExcelImportService.Import(Sheet(new[] { "工位", "存货编码", "数量" }));
            Assert.Equal("文件中没有 BOM 数据。", Assert.Single(headerOnly.Errors));
            Assert.Empty(headerOnly.Stations);
        }
    }
}
