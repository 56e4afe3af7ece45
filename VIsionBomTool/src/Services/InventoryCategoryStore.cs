/*
 * Groups a catalog of inventory suggestions by their Category value and tracks which groups the
 * user has selected, storing the choice as one setting through the repository. Build reads the
 * saved setting, rebuilds the bound Categories collection and subscribes to each item. From then
 * on, each IsSelected change rebuilds the lookup set behind IsAllowed and reorders the list so
 * that selected groups come first. Save writes the current choice back. IsAllowed answers only
 * from the lookup set, and it lets everything through until Build has produced at least one group.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using VIsionBomTool.Models;

namespace VIsionBomTool.Services
{
    /// <summary>
    /// 「存货大类」候选与选择状态。
    ///
    /// 大类 = 存货编码第一个「-」之前的部分。两个界面共用同一份名单、
    /// 同一套判断。
    ///
    /// 设计：
    /// * 从候选清单派生分组结果，而不是每次重查 U8（这里不持有连接）。
    /// * 名单未保存或为「*」→ 全选。
    /// * 名单保存为空串 → 一条都不选。
    /// * 候选清单为空时一律放行。
    /// </summary>
    public sealed class InventoryCategoryStore
    {
        public const string SettingKey = "InventoryCategories";

        private readonly BomRepository _repository;
        /// <summary>
        /// A snapshot of the selected names that RefreshAllowed replaces as a whole rather than
        /// edits, so an IsAllowed call is one case-insensitive hash lookup.
        /// </summary>
        private HashSet<string> _allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// True only while SelectAll is flipping every item, so the per-item handler skips
        /// reordering and the list is sorted once after the loop.
        /// </summary>
        private bool _suspendOrdering;

        public InventoryCategoryStore(BomRepository repository)
        {
            _repository = repository;
        }

        /// <summary>界面绑定的大类列表，已选的排前面。</summary>
        public ObservableCollection<InventoryCategory> Categories { get; } = new ObservableCollection<InventoryCategory>();

        public int SelectedCount => Categories.Count(c => c.IsSelected);
        public bool HasCategories => Categories.Count > 0;
        public string Summary => "已选 " + SelectedCount + " / " + Categories.Count;

        /// <summary>
        /// 按候选清单重建分组。
        /// 保存为空串的名单不会自动展开为全选。
        /// </summary>
        public void Build(IEnumerable<InventorySuggestion> catalog)
        {
            string stored = _repository.GetSetting(SettingKey);
            HashSet<string> selected = null;
            // A missing setting or "*" leaves selected null, which selects every group; a blank
            // setting gives an empty set, which selects none. For example, "A;b;;C" splits into A,
            // b and C, and then matches groups named a and B regardless of case.
            if (stored != null)
            {
                string trimmed = stored.Trim();
                if (trimmed.Length == 0) selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                else if (trimmed != "*") selected = new HashSet<string>(trimmed.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
            }

            // A null Category is grouped under the empty name, so it still gets a row and
            // IsAllowed(null) can match it.
            var groups = catalog
                .GroupBy(i => i.Category ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();

            Categories.Clear();
            foreach (IGrouping<string, InventorySuggestion> group in groups)
            {
                var category = new InventoryCategory
                {
                    Name = group.Key,
                    Count = group.Count(),
                    IsSelected = selected == null || selected.Contains(group.Key)
                };
                // The handler is attached after the initializer has set IsSelected, so building
                // raises nothing; the set and the order are computed once below.
                category.PropertyChanged += OnCategoryChanged;
                Categories.Add(category);
            }
            RefreshAllowed();
            ApplyOrdering();
        }

        /// <summary>全选 / 全不选（标题行上的开关）。选择变化带动排序。</summary>
        public void SelectAll(bool selected)
        {
            _suspendOrdering = true;
            try
            {
                foreach (InventoryCategory category in Categories) category.IsSelected = selected;
            }
            finally { _suspendOrdering = false; }
            RefreshAllowed();
            ApplyOrdering();
        }

        /// <summary>
        /// 已选大类排在前面、各自按名称排序：常用的在顶部，不必滚动。
        /// 用 Move() 就地移动，不重建集合也不动名单本身。
        /// </summary>
        private void ApplyOrdering()
        {
            var ordered = Categories
                .Where(c => c.IsSelected).OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .Concat(Categories.Where(c => !c.IsSelected).OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
                .ToList();
            // Places items front to back. Earlier slots are already final, so IndexOf finds the
            // item at index i or later. For example, [b unselected, a selected] becomes [a, b]
            // with a single Move(1, 0).
            for (int i = 0; i < ordered.Count; i++)
            {
                int from = Categories.IndexOf(ordered[i]);
                if (from != i) Categories.Move(from, i);
            }
        }

        public void Save()
        {
            // When every group is selected the setting is stored as "*", so groups that appear in
            // a later catalog also start selected. An empty collection writes an empty string,
            // which the next Build reads as select none.
            string stored = Categories.Count > 0 && Categories.All(c => c.IsSelected)
                ? "*"
                : string.Join(";", Categories.Where(c => c.IsSelected).Select(c => c.Name));
            _repository.SetSetting(SettingKey, stored);
        }

        /// <summary>这条编码的大类在不在范围内。没有候选时一律放行。</summary>
        public bool IsAllowed(string category)
        {
            if (Categories.Count == 0) return true;
            return _allowed.Contains(category ?? string.Empty);
        }

        private void OnCategoryChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(InventoryCategory.IsSelected)) return;
            RefreshAllowed();
            if (!_suspendOrdering) ApplyOrdering();
        }

        private void RefreshAllowed()
        {
            _allowed = new HashSet<string>(
                Categories.Where(c => c.IsSelected).Select(c => c.Name),
                StringComparer.OrdinalIgnoreCase);
        }
    }
}
