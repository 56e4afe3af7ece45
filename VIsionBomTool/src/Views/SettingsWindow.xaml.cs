/*
 * Backs a modal dialog that edits the U8 connection settings, an inventory category filter and the
 * offline inventory file. Connection fields are read into a new U8Config by ReadConfig; test and
 * save run the connection service on a background task, and the database name from a successful
 * test is reused by later reads. Category check states change in place on the shared store, so a
 * snapshot taken at construction is written back on cancel, while save persists the store before
 * the config. Import and export go through Excel files and the local inventory cache, and the main
 * view model is reloaded when it shows the local-file source.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using VIsionBomTool.Models;
using VIsionBomTool.Services;
using VIsionBomTool.ViewModels;

namespace VIsionBomTool.Views
{
    /// <summary>U8 服务器配置</summary>
    public partial class SettingsWindow : Window
    {
        private readonly ConfigService _configService;
        /// <summary>
        /// Config shown when the window opened; its Database is the fallback when no test in this
        /// window has resolved one.
        /// </summary>
        private readonly U8Config _existing;
        private readonly InventoryCategoryStore _categories;
        private readonly MainViewModel _viewModel;
        /// <summary>
        /// IsSelected per category name, captured at construction and stays null when the store had
        /// no categories. Names must be unique, since ToDictionary throws on a repeated key.
        /// </summary>
        private readonly Dictionary<string, bool> _originalSelection;
        /// <summary>
        /// Null without categories, so the search box handler then does nothing.
        /// </summary>
        private ICollectionView _categoryView;
        /// <summary>
        /// Database name kept from the last successful test; ReadConfig prefers it over the one in
        /// _existing.
        /// </summary>
        private string _resolvedDatabase;
        /// <summary>
        /// Tells which of the two password controls currently holds the text the user edits.
        /// </summary>
        private bool _passwordVisible;

        public SettingsWindow(ConfigService configService, U8Config existing,
            InventoryCategoryStore categoryStore, MainViewModel viewModel)
        {
            InitializeComponent();
            _configService = configService;
            _existing = existing;
            _categories = categoryStore;
            _viewModel = viewModel;

            // Without categories the list stays unbound and the summary shows the connect hint
            // instead.
            if (_categories != null && _categories.HasCategories)
            {
                CategoryList.ItemsSource = _categories.Categories;
                // The default view is the one the list binding uses, so setting its Filter hides
                // rows in the displayed list.
                _categoryView = CollectionViewSource.GetDefaultView(_categories.Categories);
                _categoryView.Filter = FilterCategory;
                _originalSelection = _categories.Categories.ToDictionary(c => c.Name, c => c.IsSelected);
            }
            // Both run even without a store so the summary and data-source lines are never left
            // blank.
            UpdateCategorySummary();
            UpdateInventorySource();

            PathText.Text = "配置路径：" + ConfigService.ConfigFilePath;
            if (existing != null)
            {
                ServerBox.Text = existing.Server;
                UserBox.Text = existing.User;
                PasswordBox.Password = existing.Password;
                AccountSetBox.Text = existing.AccountSet;
                YearBox.Text = existing.Year;
                TimeoutBox.Text = existing.TimeoutSeconds.ToString();
                // A default DateTime is taken to mean the config has never been saved.
                UpdatedText.Text = existing.UpdatedAt == default
                    ? "尚未保存过配置" : "最后保存：" + existing.UpdatedAt.ToString("yyyy-MM-dd HH:mm:ss");
            }
            else
            {
                UpdatedText.Text = "当前没有可用配置";
            }
        }

        /// <summary>保存成功后的配置</summary>
        public U8Config SavedConfig { get; private set; }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down, hence the button check.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void Test_Click(object sender, RoutedEventArgs e)
        {
            var config = ReadConfig(out var error);
            if (config == null)
            {
                ShowStatus(false, error);
                return;
            }
            // Not awaited; progress and results reach the user only through the status panel set
            // inside TestAsync.
            TestAsync(config);
        }

        private async void TestAsync(U8Config config)
        {
            ShowStatus(null, "正在测试连接…");
            U8ConnectionResult result;
            try
            {
                // The test runs off the UI thread; the code after await resumes on the UI thread,
                // so it can update controls directly.
                result = await System.Threading.Tasks.Task.Run(() => U8ConnectionService.Test(config));
            }
            catch (Exception ex)
            {
                ShowStatus(false, "测试失败：" + ex.Message);
                return;
            }
            // Only a successful test records config.Database, so a failed test leaves the
            // previously resolved or saved name in effect.
            if (result.Success) _resolvedDatabase = config.Database;
            ShowStatus(result.Success, result.Summary);
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            var config = ReadConfig(out var error);
            if (config == null)
            {
                ShowStatus(false, error);
                return;
            }
            // 服务器、用户名、密码全部留空时视为清空配置，跳过校验直接保存
            if (!string.IsNullOrWhiteSpace(config.Server) || !string.IsNullOrWhiteSpace(config.User)
                || !string.IsNullOrWhiteSpace(config.Password))
            {
                ShowStatus(null, "正在校验并解析数据库…");
                // The lambda returns an anonymous object because an out value cannot leave a
                // Task.Run delegate directly.
                var probe = await System.Threading.Tasks.Task.Run(() =>
                {
                    string resolveError;
                    bool ok = U8ConnectionService.TryResolveDatabase(config, out resolveError);
                    return new { Ok = ok, Error = resolveError };
                });
                // A failed resolve returns before anything is written, so neither the categories
                // nor the config are saved.
                if (!probe.Ok)
                {
                    ShowStatus(false, probe.Error);
                    return;
                }
            }
            try
            {
                // Categories are saved first; if the config save then throws, the category file
                // has already been written and the dialog stays open.
                _categories?.Save();
                _configService.Save(config);
                // SavedConfig is set before DialogResult, because assigning DialogResult closes
                // the window and the caller reads SavedConfig after ShowDialog returns true.
                SavedConfig = config;
                DialogResult = true;
            }
            catch (Exception ex)
            {
                ShowStatus(false, "保存失败：" + ex.Message);
            }
        }

        /// <summary>从 Excel 导入存货档案（联机不可用时的离线来源）</summary>
        private void InventoryImport_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Title = "导入存货档案", Filter = "Excel 工作簿 (*.xlsx)|*.xlsx" };
            if (dialog.ShowDialog(this) != true) return;

            InventoryImportResult result;
            try
            {
                result = InventoryFileService.Import(dialog.FileName);
            }
            catch (Exception ex)
            {
                DialogService.Error("导入失败", "读取文件失败：" + ex.Message);
                return;
            }

            // With no usable rows at all, the first 10 row errors are shown, or a generic message
            // when there are none.
            if (result.Items.Count == 0)
            {
                string reason = result.Errors.Count > 0 ? string.Join(Environment.NewLine, result.Errors.Take(10))
                    : "文件中没有有效的存货数据。";
                DialogService.Error("导入失败", reason);
                return;
            }

            string message = "文件包含 " + result.Items.Count.ToString("N0") + " 条存货档案。";
            if (result.DuplicateCount > 0)
                message += Environment.NewLine + "其中 " + result.DuplicateCount + " 条重复编码已自动去重。";
            message += Environment.NewLine + Environment.NewLine + "请选择导入方式：";

            var choice = DialogService.ConfirmWithCancel("导入存货档案", message,
                yesText: "新增合并", noText: "替换全部");
            if (choice == DialogOutcome.Cancel) return;
            // Yes means merge with the current cache and No means replace it; closing the dialog
            // cancels.
            bool replace = choice == DialogOutcome.No;

            // Example: cache {A01, B02} and file {a01, C03} merge into A01 (file version), B02,
            // C03.
            var list = replace ? result.Items : MergeInventory(InventoryCacheService.Load(), result.Items);
            InventoryCacheService.Save(list);

            // Only a main view already reading the local file is reloaded; any other source is
            // left as it is.
            if (_viewModel != null && _viewModel.CatalogSourceText == "本地文件")
                _viewModel.ReloadFromLocalCache();
            UpdateInventorySource();
            DialogService.Success("导入完成",
                (replace ? "已替换为 " : "已合并，共 ") + list.Count.ToString("N0") + " 条存货档案，离线状态下生效。");
        }

        /// <summary>将当前已加载的存货档案导出为 Excel，便于备份或转交</summary>
        private void InventoryExport_Click(object sender, RoutedEventArgs e)
        {
            var catalog = _viewModel?.Catalog;
            if (catalog == null || catalog.Count == 0)
            {
                DialogService.Warning("无法导出", "当前没有可导出的存货档案。");
                return;
            }

            var choice = DialogService.ConfirmWithCancel("导出存货档案",
                "请选择导出范围：\r\n「仅勾选类别」只导出设置中勾选的类别；「全部导出」包含所有类别。",
                yesText: "仅勾选类别", noText: "全部导出");
            if (choice == DialogOutcome.Cancel) return;

            IEnumerable<InventorySuggestion> rows = catalog;
            // With no category store, the Yes choice exports every row, the same as full export.
            if (choice == DialogOutcome.Yes && _categories != null)
                rows = catalog.Where(item => _categories.IsAllowed(item.Category));
            var list = rows.ToList();
            if (list.Count == 0)
            {
                DialogService.Warning("无法导出", "勾选的类别下没有存货档案。");
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "导出存货档案",
                Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
                FileName = "存货档案_" + DateTime.Now.ToString("yyyyMMdd") + ".xlsx"
            };
            if (dialog.ShowDialog(this) != true) return;

            try
            {
                // 无权限查看成本的用户导出时整列留空，防止经 Excel 绕过限制
                var exportRows = CostVisibility.IsVisible
                    ? list
                    : list.Select(item => new InventorySuggestion
                    {
                        InvCode = item.InvCode, InvName = item.InvName, InvStd = item.InvStd,
                        SpecNote = item.SpecNote, Brand = item.Brand, Category = item.Category,
                        LatestCost = 0
                    }).ToList();
                // Without cost permission the rows are copies with LatestCost set to 0, so the
                // loaded catalog keeps its costs; the count shown equals the rows written.
                InventoryFileService.Export(dialog.FileName, exportRows);
                DialogService.Success("导出完成", "共 " + list.Count.ToString("N0") + " 条：" + Environment.NewLine + dialog.FileName);
            }
            catch (Exception ex)
            {
                DialogService.Error("导出失败", ex.Message);
            }
        }

        private void UpdateInventorySource()
        {
            // Returns without change if the named text element is not there.
            if (InventorySourceText == null) return;
            int count = _viewModel?.Catalog?.Count ?? 0;
            string source = _viewModel?.CatalogSourceText ?? "未加载";
            string text = "当前数据来源：" + source + " · " + count.ToString("N0") + " 条";
            var lastWrite = InventoryCacheService.LastWriteTime();
            // Example result: "当前数据来源：本地文件 · 1,234 条 · 本地缓存：2024-05-01 09:30", or the no-cache
            // text when no write time exists.
            text += lastWrite.HasValue ? " · 本地缓存：" + lastWrite.Value.ToString("yyyy-MM-dd HH:mm") : " · 尚无本地缓存";
            InventorySourceText.Text = text;
        }

        /// <summary>
        /// Builds a case-insensitive map keyed by InvCode: existing items go in first, then
        /// imported ones overwrite any matching code, so the file version wins. The result is
        /// sorted by code, ignoring case. An item with a null InvCode makes the dictionary indexer
        /// throw.
        /// </summary>
        private static List<InventorySuggestion> MergeInventory(
            List<InventorySuggestion> existing,
            List<InventorySuggestion> imported)
        {
            var map = new Dictionary<string, InventorySuggestion>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in existing) map[item.InvCode] = item;
            foreach (var item in imported) map[item.InvCode] = item;
            return map.Values.OrderBy(x => x.InvCode, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Check states are rolled back before closing, because edits went straight into the
            // shared store.
            RestoreCategories();
            DialogResult = false;
        }

        private void CategorySelectAll_Click(object sender, RoutedEventArgs e)
        {
            _categories?.SelectAll(true);
            // The summary is recomputed by hand after every selection change.
            UpdateCategorySummary();
        }

        private void CategoryClear_Click(object sender, RoutedEventArgs e)
        {
            _categories?.SelectAll(false);
            UpdateCategorySummary();
        }

        private void CategoryCheck_Click(object sender, RoutedEventArgs e)
        {
            UpdateCategorySummary();
        }

        private void CategorySearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Refresh re-runs FilterCategory on every item with the new search text.
            _categoryView?.Refresh();
        }

        private bool FilterCategory(object item)
        {
            // Items that are not categories are always hidden.
            if (!(item is InventoryCategory category)) return false;
            string keyword = (CategorySearchBox.Text ?? string.Empty).Trim();
            // Case-insensitive substring match; an empty or blank keyword shows all. Example:
            // "abc" matches "ABC材料".
            return keyword.Length == 0 || category.Name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void UpdateCategorySummary()
        {
            CategorySummaryText.Text = _categories == null || !_categories.HasCategories
                ? "连接 U8 后可用"
                : _categories.Summary;
        }

        private void RestoreCategories()
        {
            // Categories missing from the snapshot keep their current state.
            if (_categories == null || _originalSelection == null) return;
            foreach (var category in _categories.Categories)
            {
                if (_originalSelection.TryGetValue(category.Name, out bool selected)) category.IsSelected = selected;
            }
        }

        private U8Config ReadConfig(out string error)
        {
            error = null;
            int timeout;
            // Non-numeric or out-of-range input falls back to 15 seconds: "3" or "200" become 15,
            // while " 30 " becomes 30.
            if (!int.TryParse(TimeoutBox.Text.Trim(), out timeout) || timeout < 5 || timeout > 120) timeout = 15;
            // When server, user and password are all blank, Database is emptied to match the
            // clear-config case in Save_Click. Otherwise the resolved name, then the saved name,
            // then empty is used.
            return new U8Config
            {
                Server = ServerBox.Text.Trim(),
                // 库名始终由工具自动解析，不暴露给用户编辑
                Database = string.IsNullOrWhiteSpace(ServerBox.Text) && string.IsNullOrWhiteSpace(UserBox.Text)
                           && string.IsNullOrWhiteSpace(PasswordValue)
                    ? string.Empty : (_resolvedDatabase ?? _existing?.Database ?? string.Empty),
                User = UserBox.Text.Trim(),
                Password = PasswordValue,
                AccountSet = AccountSetBox.Text.Trim(),
                Year = YearBox.Text.Trim(),
                TimeoutSeconds = timeout
            };
        }

        private string PasswordValue
        {
            // The password is returned untrimmed, unlike the other fields.
            get { return _passwordVisible ? PasswordVisibleBox.Text : PasswordBox.Password; }
        }

        /// <summary>显示 / 隐藏密码（PasswordBox 不支持直接读取明文，切换时双向同步）</summary>
        private void TogglePassword_Click(object sender, RoutedEventArgs e)
        {
            // Before each swap the text is copied into the control about to be shown, so both
            // controls hold the same password.
            _passwordVisible = !_passwordVisible;
            if (_passwordVisible)
            {
                PasswordVisibleBox.Text = PasswordBox.Password;
                PasswordBox.Visibility = Visibility.Collapsed;
                PasswordVisibleBox.Visibility = Visibility.Visible;
                PasswordVisibleBox.Focus();
                // Puts the caret at the end of the now-visible text.
                PasswordVisibleBox.CaretIndex = PasswordVisibleBox.Text.Length;
                PasswordEyeIcon.Data = (Geometry)FindResource("IconEyeOff");
                TogglePasswordButton.ToolTip = "隐藏密码";
            }
            else
            {
                PasswordBox.Password = PasswordVisibleBox.Text;
                PasswordVisibleBox.Visibility = Visibility.Collapsed;
                PasswordBox.Visibility = Visibility.Visible;
                PasswordBox.Focus();
                PasswordEyeIcon.Data = (Geometry)FindResource("IconEye");
                TogglePasswordButton.ToolTip = "显示密码";
            }
        }

        /// <summary>
        /// true gives the success look, false the danger look and null a neutral in-progress look.
        /// Each resource key must exist, because FindResource throws when a key is not found.
        /// </summary>
        private void ShowStatus(bool? success, string message)
        {
            StatusBorder.Visibility = Visibility.Visible;
            if (success == true)
            {
                StatusBorder.Background = (Brush)FindResource("SuccessSoftBrush");
                StatusText.Foreground = (Brush)FindResource("SuccessBrush");
                StatusIcon.Stroke = (Brush)FindResource("SuccessBrush");
                StatusIcon.Data = (Geometry)FindResource("IconCheck");
            }
            else if (success == false)
            {
                StatusBorder.Background = (Brush)FindResource("DangerSoftBrush");
                StatusText.Foreground = (Brush)FindResource("DangerBrush");
                StatusIcon.Stroke = (Brush)FindResource("DangerBrush");
                StatusIcon.Data = (Geometry)FindResource("IconClose");
            }
            else
            {
                StatusBorder.Background = (Brush)FindResource("SecondarySoftBrush");
                StatusText.Foreground = (Brush)FindResource("SecondaryBrush");
                StatusIcon.Stroke = (Brush)FindResource("SecondaryBrush");
                StatusIcon.Data = (Geometry)FindResource("IconDatabase");
            }
            StatusText.Text = message;
        }
    }
}
