/*
 * Code-behind of the main window: it builds a MainViewModel from the injected services and
 * configuration, makes it the DataContext, and turns toolbar clicks, key presses and mouse picks
 * into calls on it. Two keyboard flows live here: the search box, whose arrow, Enter and Escape
 * keys drive the view model's Suggestions, and the grid's code cell, where typing fills
 * RowSuggestions and a pick copies an inventory item into the row being edited. After each dialog
 * it opens, it calls SuppressMaterialAddFor so the Enter that closed it does not also add a row.
 * Closing saves first and asks the user only when saving fails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VIsionBomTool.Models;
using VIsionBomTool.Services;
using VIsionBomTool.ViewModels;

namespace VIsionBomTool.Views
{
    /// <summary>主窗口：项目信息、工位、物料表与检索；业务都在 MainViewModel 中。</summary>
    public partial class MainWindow : Window
    {
        /// <summary>How long an Enter that closed one of this window's dialogs is kept from adding a row.</summary>
        private static readonly TimeSpan DialogEchoGuard = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Cap passed to SearchInventory for the code-cell lookup; a result list exactly this long
        /// is shown as the first 200 rather than as a total, since more may exist.
        /// </summary>
        private const int RowSuggestionLimit = 200;

        private readonly MainViewModel _viewModel;
        private readonly BomRepository _repository;
        private readonly ConfigService _configService;
        private readonly InventoryCategoryStore _categoryStore;
        /// <summary>
        /// Replaced by the settings window's SavedConfig after a successful save, so the next
        /// SettingsWindow opens with the latest values.
        /// </summary>
        private U8Config _config;
        /// <summary>
        /// The row whose code cell was last typed in; PickRowSuggestion fills this row, not
        /// whatever the grid has selected when the pick happens.
        /// </summary>
        private MaterialRow _lookupRow;
        /// <summary>
        /// True only while PickRowSuggestion writes a picked item into a row, so the code cell's
        /// TextChanged raised by that write is not taken as a new query.
        /// </summary>
        private bool _fillingRow;

        public MainWindow(BomRepository repository, ConfigService configService, U8Config config, InventoryCategoryStore categoryStore)
        {
            InitializeComponent();
            _repository = repository;
            _configService = configService;
            _config = config;
            _categoryStore = categoryStore;
            _viewModel = new MainViewModel(repository, configService, config, categoryStore);
            DataContext = _viewModel;
            // Runs once at start so the cost column, the button caption and the resource agree
            // with CostVisibility before the user touches the toggle.
            ApplyCostVisibility();
            Closing += MainWindow_Closing;
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // A successful save closes without asking; on failure the window stays open unless the
            // user confirms with the first button, and the confirmation's last argument marks it
            // as a dangerous choice.
            if (!_viewModel.TrySaveNow()
                && !DialogService.Confirm("保存失败", "本地数据保存失败，关闭后最近的修改会丢失。" + Environment.NewLine + "是否仍要关闭？", "仍然关闭", "取消", true))
            {
                e.Cancel = true;
            }
        }

        // ---------------- toolbar ----------------

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            var window = new SettingsWindow(_configService, _config, _categoryStore, _viewModel) { Owner = this };
            if (window.ShowDialog() == true)
            {
                // Only a saved settings dialog changes the configuration; a cancelled one leaves
                // both _config and the view model as they were.
                _config = window.SavedConfig;
                _viewModel.ApplyConfig(_config);
            }
            // Called whether the dialog was saved or cancelled, because either can be closed with
            // Enter.
            _viewModel.SuppressMaterialAddFor(DialogEchoGuard);
        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            new UpdateWindow(_viewModel) { Owner = this }.ShowDialog();
            _viewModel.SuppressMaterialAddFor(DialogEchoGuard);
        }

        private void Cost_Click(object sender, RoutedEventArgs e)
        {
            // Hiding costs needs no password; showing them asks for the admin password, and a
            // cancelled prompt simply leaves costs hidden without a warning.
            if (CostVisibility.IsVisible)
            {
                CostVisibility.Hide();
            }
            else
            {
                var dialog = new InputDialog("显示成本", null, true) { Owner = this };
                if (dialog.ShowDialog() == true && !CostVisibility.TryShow(_repository, dialog.Value))
                {
                    DialogService.Warning("密码错误", "管理员密码不正确，成本保持隐藏。");
                }
                // Set on the show path only, since it is the one branch that opens a dialog (the
                // prompt, and possibly the warning).
                _viewModel.SuppressMaterialAddFor(DialogEchoGuard);
            }
            ApplyCostVisibility();
        }

        /// <summary>The cost column and the cost in both suggestion lists show only while costs are visible.</summary>
        private void ApplyCostVisibility()
        {
            Visibility visibility = CostVisibility.IsVisible ? Visibility.Visible : Visibility.Collapsed;
            CostColumn.Visibility = visibility;
            // The suggestion lists read this resource key, so changing it updates their cost
            // elements without touching the lists; the key must match the one used in the XAML.
            Resources["CostElementVisibility"] = visibility;
            CostButton.Content = CostVisibility.IsVisible ? "隐藏成本" : "显示成本";
        }

        // ---------------- workstations and summary ----------------

        private void Summary_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.ShowSummary();
        }

        private void ExitSummary_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.ExitSummaryMode();
        }

        // ---------------- search box ----------------

        private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down || e.Key == Key.Up)
            {
                // Returns true for a non-empty list, so arrows are swallowed and do not move the
                // caret; reopening the popup lets the arrows bring back the list after Escape
                // closed it.
                e.Handled = MoveSelection(SuggestionList, e.Key == Key.Down ? 1 : -1);
                _viewModel.IsSearchOpen = _viewModel.Suggestions.Count > 0;
            }
            else if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // Enter without a highlighted suggestion takes the first one; with no suggestions
                // at all, AcceptSuggestion receives null.
                _viewModel.AcceptSuggestion(_viewModel.SelectedSuggestion ?? _viewModel.Suggestions.FirstOrDefault());
            }
            else if (e.Key == Key.Escape)
            {
                _viewModel.IsSearchOpen = false;
            }
        }

        private void SuggestionList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _viewModel.AcceptSuggestion(_viewModel.SelectedSuggestion);
            // Clicking a suggestion moves focus into the list, so focus is handed back to the
            // search box to keep typing.
            SearchBox.Focus();
        }

        private static bool MoveSelection(ListBox list, int delta)
        {
            if (list.Items.Count == 0)
            {
                return false;
            }
            // Clamped to the list: with nothing selected (index -1), Down gives 0 and Up gives -2
            // clamped to 0; Down on the last item stays there.
            list.SelectedIndex = Math.Max(0, Math.Min(list.Items.Count - 1, list.SelectedIndex + delta));
            list.ScrollIntoView(list.SelectedItem);
            return true;
        }

        // ---------------- material grid ----------------

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // The button and the Copy command share one path, so both copy exactly the rows
            // selected in the grid.
            _viewModel.CopyRows(MaterialGrid.SelectedItems);
        }

        private void Copy_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            _viewModel.CopyRows(MaterialGrid.SelectedItems);
        }

        private void Paste_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            _viewModel.PasteMaterialCommand.Execute(null);
        }

        private void MaterialGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys typed into a cell being edited belong to that cell.
            if (Keyboard.FocusedElement is TextBox)
            {
                return;
            }
            // Delete removes every selected row, but only when no cell is being edited, thanks to
            // the TextBox check above.
            if (e.Key == Key.Delete)
            {
                e.Handled = true;
                _viewModel.DeleteRows(MaterialGrid.SelectedItems);
            }
            else if (e.Key == Key.Enter && MaterialGrid.SelectedIndex >= MaterialGrid.Items.Count - 1)
            {
                // Enter on the last row starts a new one, with its code cell in edit.
                e.Handled = true;
                MaterialRow row = _viewModel.AddMaterialRow();
                if (row != null)
                {
                    MaterialGrid.ScrollIntoView(row);
                    // The new row's container must exist before its cell can enter edit.
                    MaterialGrid.UpdateLayout();
                    // Pointing the current cell at CodeColumn makes BeginEdit open the code cell,
                    // whose TextBox feeds RowCode_TextChanged as the user types.
                    MaterialGrid.CurrentCell = new DataGridCellInfo(row, CodeColumn);
                    MaterialGrid.BeginEdit();
                }
            }
        }

        /// <summary>Typing in a row's code cell looks the inventory up for that row.</summary>
        private void RowCode_TextChanged(object sender, TextChangedEventArgs e)
        {
            var box = (TextBox)sender;
            // Text set by the binding when the cell opens, or by a pick, is no query.
            if (_fillingRow || !box.IsKeyboardFocused)
            {
                return;
            }
            // Remembered now because the pick comes later, by key or mouse, when the grid's
            // selection may no longer point at this row.
            _lookupRow = box.DataContext as MaterialRow;
            List<InventorySuggestion> found = _viewModel.SearchInventory(box.Text, RowSuggestionLimit);
            _viewModel.RowSuggestions.Clear();
            foreach (InventorySuggestion item in found)
            {
                _viewModel.RowSuggestions.Add(item);
            }
            // Example: 0 hits give an empty label, 37 give a total of 37, and 200 or more give the
            // "first 200" wording.
            _viewModel.RowSuggestionCountText = found.Count == 0 ? string.Empty
                : found.Count >= RowSuggestionLimit ? "显示前 " + RowSuggestionLimit + " 条" : "共 " + found.Count + " 条";
            // The popup is anchored to the cell being typed in, so it follows whichever row's code
            // cell raised the query.
            RowSuggestionPopup.PlacementTarget = box;
            RowSuggestionPopup.IsOpen = found.Count > 0;
        }

        private void RowCode_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While the popup is closed the keys go untouched, so the DataGrid's own arrow and
            // Enter handling still works in the cell.
            if (!RowSuggestionPopup.IsOpen)
            {
                return;
            }
            if (e.Key == Key.Down || e.Key == Key.Up)
            {
                e.Handled = MoveSelection(RowSuggestionList, e.Key == Key.Down ? 1 : -1);
            }
            else if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // Focus stays in the cell, so Enter takes the highlighted list item, or the first
                // one when nothing is highlighted.
                PickRowSuggestion((InventorySuggestion)RowSuggestionList.SelectedItem ?? _viewModel.RowSuggestions.FirstOrDefault());
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Marking Escape handled closes only the popup; otherwise the key would reach the
                // DataGrid and cancel the cell edit.
                RowSuggestionPopup.IsOpen = false;
            }
        }

        private void RowSuggestionList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            PickRowSuggestion(RowSuggestionList.SelectedItem as InventorySuggestion);
        }

        private void PickRowSuggestion(InventorySuggestion item)
        {
            MaterialRow row = _lookupRow;
            if (item == null || row == null)
            {
                return;
            }
            // Writing InvCode changes the bound cell text and raises TextChanged; the flag makes
            // that handler ignore it, and the finally resets it even if a setter throws.
            _fillingRow = true;
            try
            {
                row.InvCode = item.InvCode;
                row.InvName = item.InvName;
                row.InvStd = item.InvStd;
                row.SpecNote = item.SpecNote;
                row.LatestCost = item.LatestCost;
                // Clears IsManual, as every field above now comes from the picked inventory item.
                row.IsManual = false;
            }
            finally
            {
                _fillingRow = false;
            }
            RowSuggestionPopup.IsOpen = false;
            // Commits the whole row and leaves edit mode, so the picked values are taken into the
            // row at once.
            MaterialGrid.CommitEdit(DataGridEditingUnit.Row, true);
            _viewModel.StatusMessage = "已选用存货：" + item.InvCode;
        }
    }
}
