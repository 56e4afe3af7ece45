/*
 * Backs the main BOM editor: an ordered list of workstations, each holding material rows, plus a
 * project name and code, all kept persisted through the repository. Every edit to a station, a row
 * or a project field reaches MarkDirty, which restarts an 800 ms timer. When the timer ticks,
 * SaveAsync clones the data and writes it on a worker thread, under a lock it shares with the
 * synchronous TrySaveNow. An inventory catalog, loaded from U8 or else from a local cache, feeds a
 * 300 ms debounced scored search and fills in missing cost, name and spec on existing rows.
 * Summary mode points Materials at an aggregated read-only copy. Import and clear snapshot the
 * database before replacing data.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using VIsionBomTool.Models;
using VIsionBomTool.Services;
using VIsionBomTool.Views;

namespace VIsionBomTool.ViewModels
{
    /// <summary>
    /// Grids bind to Materials, which is either the selected station's own collection or the
    /// summary copy. Edits made through a bound grid therefore reach stored data only outside
    /// summary mode.
    /// </summary>
    public sealed class MainViewModel : ViewModelBase
    {
        private readonly BomRepository _repository;
        private readonly InventoryCategoryStore _categoryStore;
        private readonly ConfigService _configService;
        /// <summary>
        /// Debounce for autosave: MarkDirty stops and restarts it, so a burst of edits less than
        /// 800 ms apart produces one save.
        /// </summary>
        private readonly DispatcherTimer _saveTimer;
        /// <summary>
        /// Debounce for the search box: each SearchText change restarts it, so UpdateSuggestions
        /// runs only after typing pauses for 300 ms.
        /// </summary>
        private readonly DispatcherTimer _searchTimer;
        /// <summary>
        /// May be null; a null or incomplete config puts the view model in offline mode and makes
        /// ReloadInventory use the local cache.
        /// </summary>
        private U8Config _config;
        private bool _isSearchOpen;
        private InventorySuggestion _selectedSuggestion;
        private MaterialRow _selectedMaterial;
        private Workstation _selectedWorkstation;
        private bool _isOffline;
        private bool _isLoading;
        /// <summary>
        /// Numeric suffix for default station names. After load it equals the station count, and
        /// AddWorkstation increments it before each use, skipping any number whose name is already
        /// taken.
        /// </summary>
        private int _workstationSeq;
        /// <summary>
        /// Set by MarkDirty and cleared by SaveAsync when it takes its snapshot, before the write
        /// starts. A failed write sets it again so the save is retried.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// While true, MarkDirty and SaveAsync do nothing. Load, clear-all and import set it so a
        /// bulk rebuild of the collections does not schedule a save for every add or remove.
        /// </summary>
        private bool _suppressDirty;
        /// <summary>
        /// True while a background write runs. A second SaveAsync call in that time only sets
        /// _pendingSave, so writes never overlap from this path.
        /// </summary>
        private bool _saveInFlight;
        private bool _pendingSave;
        private bool _updateBadgeVisible;
        // 汇总模式：聚合全部工位的物料统计视图（只读、不参与导出与持久化）
        private bool _isSummaryMode;
        /// <summary>
        /// A single instance is cleared and refilled by each ShowSummary, so views bound to it keep
        /// the same reference.
        /// </summary>
        private readonly ObservableCollection<MaterialRow> _summaryMaterials =
            new ObservableCollection<MaterialRow>();
        /// <summary>
        /// Serialises repository writes between the worker-thread body of SaveAsync and TrySaveNow
        /// on the UI thread.
        /// </summary>
        private readonly object _saveLock = new object();
        /// <summary>
        /// Replaced as a whole by each catalog load. Search, backfill and paste all read whichever
        /// list is current.
        /// </summary>
        private List<InventorySuggestion> _catalog = new List<InventorySuggestion>();
        private string _searchText = string.Empty;
        private string _statusMessage = "就绪";
        private string _lastSavedText = "尚未保存";
        private string _projectName = string.Empty;
        private string _projectCode = string.Empty;
        /// <summary>
        /// Starts at DateTime.MinValue, so adds are not suppressed until SuppressMaterialAddFor
        /// sets a future time.
        /// </summary>
        private DateTime _suppressAddUntil;
        private string _updateBadgeText = string.Empty;
        public ObservableCollection<InventorySuggestion> RowSuggestions { get; }
            = new ObservableCollection<InventorySuggestion>();

        private string _rowSuggestionCountText = string.Empty;
        private string _suggestionCountText = string.Empty;

        /// <summary>
        /// The private setter raises no notification, so every assignment below is followed by an
        /// explicit OnPropertyChanged.
        /// </summary>
        public string CatalogSourceText { get; private set; } = "未加载";


        public MainViewModel(BomRepository repository, ConfigService configService, U8Config config, InventoryCategoryStore categoryStore)
        {
            _repository = repository;
            _configService = configService;
            _config = config;
            _categoryStore = categoryStore;
            // Computed before any loading so bindings show the offline state right away;
            // ReloadInventory may change it later.
            _isOffline = config == null || !config.IsComplete;

            // The event can be raised off the UI thread; OnUpdateStateChanged marshals it to the
            // dispatcher before touching bound properties.
            UpdateService.Instance.StateChanged += OnUpdateStateChanged;
            RefreshUpdateBadge();

            _saveTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(800)
            };
            // The timer is stopped first so a single burst produces one tick. The task from
            // SaveAsync is not awaited; SaveAsync catches its own write failures.
            _saveTimer.Tick += delegate { _saveTimer.Stop(); SaveAsync(); };

            _searchTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            _searchTimer.Tick += delegate { _searchTimer.Stop(); UpdateSuggestions(); };

            Workstations = new ObservableCollection<Workstation>();
            Suggestions = new ObservableCollection<InventorySuggestion>();

            BuildCommands();
            LoadFromRepository();
            // Assigns the field rather than the property, so no change notifications or counter
            // refresh happen before the handlers are attached; RefreshCounters runs explicitly
            // below.
            _selectedWorkstation = Workstations.FirstOrDefault();
            AttachAll();
            // Subscribed only after LoadFromRepository, so adding the loaded stations does not
            // mark the data dirty. AttachAll hooks the already-loaded stations directly.
            Workstations.CollectionChanged += Workstations_CollectionChanged;
            RefreshCounters();
            // ReloadInventory is async void: it returns at its first await, so the constructor
            // finishes before the catalog is ready. Search works on an empty catalog until the
            // load completes.
            ReloadInventory();
        }

        public ObservableCollection<Workstation> Workstations { get; }

        public ObservableCollection<InventorySuggestion> Suggestions { get; }

        public string RowSuggestionCountText
        {
            get { return _rowSuggestionCountText; }
            set { SetProperty(ref _rowSuggestionCountText, value, "RowSuggestionCountText"); }
        }


        /// <summary>
        /// Same filter and scoring as UpdateSuggestions, but it changes no state and the caller
        /// chooses the limit. The keyword is trimmed and upper-cased, so " ab12 " is matched as
        /// "AB12". A blank keyword returns an empty list, and LINQ Take returns nothing for a limit
        /// of zero or less.
        /// </summary>
        public List<InventorySuggestion> SearchInventory(string keyword, int limit)
        {
            string trimmed = (keyword ?? string.Empty).Trim();
            string upper = trimmed.ToUpperInvariant();
            if (upper.Length == 0)
            {
                return new List<InventorySuggestion>();
            }
            List<KeyValuePair<InventorySuggestion, int>> scored =
                new List<KeyValuePair<InventorySuggestion, int>>();
            foreach (InventorySuggestion item in _catalog)
            {
                // Category filtering applies only when a store is present; with no store, every
                // catalog item is scored.
                if (_categoryStore != null && !_categoryStore.IsAllowed(item.Category))
                {
                    continue;
                }
                int score = Score(item, upper);
                if (score > 0)
                {
                    scored.Add(new KeyValuePair<InventorySuggestion, int>(item, score));
                }
            }
            // Highest score first; equal scores are ordered by InvCode ignoring case, so the
            // result order is deterministic.
            return scored
                .OrderByDescending(delegate (KeyValuePair<InventorySuggestion, int> x) { return x.Value; })
                .ThenBy(delegate (KeyValuePair<InventorySuggestion, int> x) { return x.Key.InvCode; }, StringComparer.OrdinalIgnoreCase)
                .Take(limit)
                .Select(delegate (KeyValuePair<InventorySuggestion, int> x) { return x.Key; })
                .ToList();
        }

        public string SuggestionCountText
        {
            get { return _suggestionCountText; }
            set { SetProperty(ref _suggestionCountText, value, "SuggestionCountText"); }
        }

        public RelayCommand AddWorkstationCommand { get; private set; }
        public RelayCommand DeleteWorkstationCommand { get; private set; }
        public RelayCommand RenameWorkstationCommand { get; private set; }
        public RelayCommand DuplicateWorkstationCommand { get; private set; }
        public RelayCommand MoveWorkstationUpCommand { get; private set; }
        public RelayCommand MoveWorkstationDownCommand { get; private set; }
        public RelayCommand AddMaterialCommand { get; private set; }
        public RelayCommand DeleteMaterialCommand { get; private set; }
        public RelayCommand MoveMaterialUpCommand { get; private set; }
        public RelayCommand MoveMaterialDownCommand { get; private set; }
        public RelayCommand CopyMaterialCommand { get; private set; }
        public RelayCommand PasteMaterialCommand { get; private set; }
        public RelayCommand ImportCommand { get; private set; }
        public RelayCommand ExportCommand { get; private set; }
        public RelayCommand ClearAllCommand { get; private set; }

        public bool IsSummaryMode
        {
            get { return _isSummaryMode; }
        }

        /// <summary>
        /// Null when no station is selected and summary mode is off. Commands that edit rows check
        /// SelectedWorkstation themselves.
        /// </summary>
        public ObservableCollection<MaterialRow> Materials
        {
            get { return _isSummaryMode ? _summaryMaterials : (SelectedWorkstation == null ? null : SelectedWorkstation.Materials); }
        }

        /// <summary>
        /// Rebuilt from scratch on each call. Rows with an InvCode are merged by code, ignoring
        /// case: if one station has "ab-1" with quantity 2 and another has "AB-1" with quantity 3,
        /// one row with quantity 5 results, and its other fields come from the first occurrence.
        /// Rows with no code but some content are kept one by one, and completely empty rows are
        /// skipped. Coded rows come first, sorted by code; uncoded rows follow in station order.
        /// LineNo values are copied from the source rows, not renumbered.
        /// </summary>
        public void ShowSummary()
        {
            // 聚合全部工位：已选料号（去重，数量相加），未选料号的独立行保留
            Dictionary<string, MaterialRow> aggregated =
                new Dictionary<string, MaterialRow>(StringComparer.OrdinalIgnoreCase);
            List<MaterialRow> unpicked = new List<MaterialRow>();
            foreach (Workstation station in Workstations)
            {
                foreach (MaterialRow row in station.Materials)
                {
                    // A code counts as present when it is not blank. The dictionary key is the raw
                    // InvCode, so codes that differ only in surrounding spaces form separate
                    // buckets.
                    bool picked = !string.IsNullOrWhiteSpace(row.InvCode);
                    bool hasAny = picked
                        || !string.IsNullOrWhiteSpace(row.InvName)
                        || !string.IsNullOrWhiteSpace(row.InvStd)
                        || !string.IsNullOrWhiteSpace(row.SpecNote)
                        || !string.IsNullOrWhiteSpace(row.Remark)
                        || row.Quantity != 0m || row.LatestCost != 0m;
                    if (!hasAny)
                    {
                        continue;
                    }
                    if (!picked)
                    {
                        unpicked.Add(CloneMaterial(row, true));
                        continue;
                    }
                    MaterialRow bucket;
                    if (aggregated.TryGetValue(row.InvCode, out bucket))
                    {
                        // Only Quantity accumulates. Cost, name, spec and remark stay as they were
                        // on the first row seen for this code.
                        bucket.Quantity += row.Quantity;
                    }
                    else
                    {
                        // A clone, so adding to its Quantity never changes the station's own row.
                        bucket = CloneMaterial(row, false);
                        aggregated[row.InvCode] = bucket;
                    }
                }
            }
            _summaryMaterials.Clear();
            foreach (MaterialRow row in aggregated.Values.OrderBy(
                delegate (MaterialRow x) { return x.InvCode; }, StringComparer.OrdinalIgnoreCase))
            {
                _summaryMaterials.Add(row);
            }
            foreach (MaterialRow row in unpicked)
            {
                _summaryMaterials.Add(row);
            }
            // The flag is set after the collection is filled. The notifications make bindings
            // re-read Materials and the header name.
            _isSummaryMode = true;
            OnPropertyChanged("IsSummaryMode");
            OnPropertyChanged("Materials");
            OnPropertyChanged("CurrentWorkstationName");
            // The selected row may belong to a station and is not part of the summary collection,
            // so the selection is cleared.
            SelectedMaterial = null;
            StatusMessage = "汇总表：共 " + _summaryMaterials.Count + " 项（只读）";
        }

        /// <summary>
        /// Does nothing outside summary mode. It leaves _summaryMaterials filled, and Materials
        /// goes back to the selected station's rows.
        /// </summary>
        public void ExitSummaryMode()
        {
            if (!_isSummaryMode)
            {
                return;
            }
            _isSummaryMode = false;
            OnPropertyChanged("IsSummaryMode");
            OnPropertyChanged("Materials");
            OnPropertyChanged("CurrentWorkstationName");
        }

        /// <summary>
        /// The isManual argument replaces the source flag: uncoded summary rows are marked manual
        /// and aggregated coded rows are not.
        /// </summary>
        private static MaterialRow CloneMaterial(MaterialRow source, bool isManual)
        {
            return new MaterialRow
            {
                LineNo = source.LineNo,
                InvCode = source.InvCode,
                InvName = source.InvName,
                InvStd = source.InvStd,
                SpecNote = source.SpecNote,
                LatestCost = source.LatestCost,
                Quantity = source.Quantity,
                Remark = source.Remark,
                IsManual = isManual
            };
        }

        /// <summary>
        /// The side effects run only when SetProperty reports a change. In that case summary mode
        /// is left, and the row and station counters are re-read for the new station.
        /// </summary>
        public Workstation SelectedWorkstation
        {
            get { return _selectedWorkstation; }
            set
            {
                if (SetProperty(ref _selectedWorkstation, value, "SelectedWorkstation"))
                {
                    // 切换工位退出汇总模式
                    if (_isSummaryMode)
                    {
                        _isSummaryMode = false;
                        OnPropertyChanged("IsSummaryMode");
                    }
                    OnPropertyChanged("Materials");
                    OnPropertyChanged("CurrentWorkstationName");
                    RefreshCounters();
                }
            }
        }

        public string CurrentWorkstationName
        {
            get
            {
                if (_isSummaryMode)
                {
                    return "汇总表";
                }
                // Falls back to a fixed label both when no station is selected and when the
                // station's Name is null.
                return (SelectedWorkstation == null ? null : SelectedWorkstation.Name) ?? "未选择工位";
            }
        }

        /// <summary>
        /// Setting this through the property schedules a save. LoadFromRepository writes the
        /// backing field directly so that loading does not.
        /// </summary>
        public string ProjectName
        {
            get { return _projectName; }
            set
            {
                if (SetProperty(ref _projectName, value, "ProjectName"))
                {
                    MarkDirty();
                }
            }
        }

        public string ProjectCode
        {
            get { return _projectCode; }
            set
            {
                if (SetProperty(ref _projectCode, value, "ProjectCode"))
                {
                    MarkDirty();
                }
            }
        }

        public bool IsOffline
        {
            get { return _isOffline; }
            private set { SetProperty(ref _isOffline, value, "IsOffline"); }
        }

        public bool IsLoading
        {
            get { return _isLoading; }
            private set { SetProperty(ref _isLoading, value, "IsLoading"); }
        }

        public string SearchText
        {
            get { return _searchText; }
            set
            {
                // Only a real change restarts the search debounce. AcceptSuggestion writes
                // _searchText directly to clear the box without triggering a search.
                if (SetProperty(ref _searchText, value, "SearchText"))
                {
                    _searchTimer.Stop();
                    _searchTimer.Start();
                }
            }
        }

        public bool IsSearchOpen
        {
            get { return _isSearchOpen; }
            set { SetProperty(ref _isSearchOpen, value, "IsSearchOpen"); }
        }

        public InventorySuggestion SelectedSuggestion
        {
            get { return _selectedSuggestion; }
            set { SetProperty(ref _selectedSuggestion, value, "SelectedSuggestion"); }
        }

        /// <summary>
        /// Adds the row, then resets the search UI. The search text and selection are written to
        /// their fields with manual notifications, which closes the popup without restarting the
        /// search timer. Suggestions is not cleared here; the popup is simply closed.
        /// </summary>
        public void AcceptSuggestion(InventorySuggestion suggestion)
        {
            if (suggestion == null)
            {
                return;
            }
            AddFromSuggestion(suggestion);
            LogService.Info("已通过检索下拉添加物料：" + suggestion.InvCode);
            _searchText = string.Empty;
            OnPropertyChanged("SearchText");
            IsSearchOpen = false;
            _selectedSuggestion = null;
            OnPropertyChanged("SelectedSuggestion");
            OnPropertyChanged("Suggestions");
        }

        public MaterialRow SelectedMaterial
        {
            get { return _selectedMaterial; }
            set { SetProperty(ref _selectedMaterial, value, "SelectedMaterial"); }
        }

        public string StatusMessage
        {
            get { return _statusMessage; }
            set { SetProperty(ref _statusMessage, value, "StatusMessage"); }
        }

        public string LastSavedText
        {
            get { return _lastSavedText; }
            set { SetProperty(ref _lastSavedText, value, "LastSavedText"); }
        }

        public string WorkstationCountText
        {
            // N0 uses the current culture's group separator; with an English culture, 1234 becomes
            // "1,234".
            get { return Workstations.Count.ToString("N0"); }
        }

        public string MaterialCountText
        {
            get
            {
                // Always counts the selected station's rows, including in summary mode.
                int count = (SelectedWorkstation == null) ? 0 : SelectedWorkstation.Materials.Count;
                return count.ToString("N0");
            }
        }

        public string TotalQuantityText
        {
            get
            {
                Workstation station = SelectedWorkstation;
                // Sum of the selected station's quantities, formatted to one decimal; quantities
                // 2.5 and 3 give "5.5". Material_PropertyChanged raises this property when any
                // Quantity changes.
                decimal total = station == null ? 0m : station.Materials.Sum(delegate (MaterialRow m) { return m.Quantity; });
                return total.ToString("N1");
            }
        }

        public string U8ItemCountText
        {
            // Counts whatever catalog is loaded, whether it came from U8 or from the local cache.
            get { return _catalog.Count.ToString("N0"); }
        }

        /// <summary>
        /// Offline state is recomputed immediately. The reload that follows either queries U8 or
        /// falls back to the local cache.
        /// </summary>
        public void ApplyConfig(U8Config config)
        {
            _config = config;
            IsOffline = config == null || !config.IsComplete;
            LogService.Info("U8 配置已更新：" + (config == null ? "空" : config.Server + "/" + config.Database));
            ReloadInventory();
        }

        /// <summary>
        /// Synchronous save used at shutdown. Returns true when nothing is pending and false when
        /// the write failed, so the caller can decide whether to close. An autosave still writing
        /// counts as pending: the lock below waits for it, and the current state is written again.
        /// </summary>
        public bool TrySaveNow()
        {
            // Nothing to write only when there is no unsaved change and no autosave writing.
            if (!_dirty && !_saveInFlight)
            {
                return true;
            }
            try
            {
                lock (_saveLock)
                {
                    // Clones on the calling thread, then writes under the same lock as SaveAsync,
                    // so the two writes cannot interleave. An exception leaves _dirty as it was.
                    _repository.SaveAll(Clone(Workstations));
                    _repository.SaveSettings(ProjectName, ProjectCode);
                }
                _dirty = false;
                MarkSaved();
                return true;
            }
            catch (Exception ex)
            {
                LogService.Error("退出保存失败", ex);
                return false;
            }
        }

        public bool UpdateBadgeVisible
        {
            get { return _updateBadgeVisible; }
            private set { SetProperty(ref _updateBadgeVisible, value, "UpdateBadgeVisible"); }
        }

        public string UpdateBadgeText
        {
            get { return _updateBadgeText; }
            private set { SetProperty(ref _updateBadgeText, value, "UpdateBadgeText"); }
        }

        private void OnUpdateStateChanged(object sender, EventArgs e)
        {
            // UpdateService 在后台线程抽查，通知必须切回 UI 线程刷新气泡
            Dispatcher dispatcher = Application.Current != null ? Application.Current.Dispatcher : null;
            // With no application or dispatcher, for example during shutdown, the badge is
            // refreshed directly on the current thread.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(RefreshUpdateBadge));
                return;
            }
            RefreshUpdateBadge();
        }

        private void RefreshUpdateBadge()
        {
            UpdateService update = UpdateService.Instance;
            // The badge is hidden while an install is running or when no latest release is known.
            // The text is still set whenever Latest exists.
            UpdateBadgeVisible = update.HasUpdate && !update.IsInstalling && update.Latest != null;
            UpdateBadgeText = update.Latest == null ? string.Empty : "有新版本 v" + update.Latest.Version;
        }


        public string AppVersionText
        {
            get
            {
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                return "VisionBOM v" + version.ToString(3);
            }
        }

        public IList<InventorySuggestion> Catalog
        {
            // Returns the live list; a later reload replaces the field, so a caller holding the
            // old reference keeps the old catalog.
            get { return _catalog; }
        }

        public async void ReloadInventory()
        {
            // Without a complete config, U8 is not contacted and IsLoading is never set. The cache
            // is used, and if it is empty the current catalog is kept.
            if (_config == null || !_config.IsComplete)
            {
                IsOffline = true;
                LoadLocalCache("离线模式");
                return;
            }
            IsLoading = true;
            StatusMessage = "正在加载数据…";
            try
            {
                List<InventorySuggestion> loaded = await Task.Run(
                    delegate { return U8InventoryService.Load(_config); });
                // Spec notes exist only in the local cache. They are grouped by code ignoring
                // case, and the first non-blank note wins. They fill only U8 items whose note is
                // blank: cached "A1" with note "x" fills U8 item "a1" if its note is empty. A
                // failure here is logged and the unmerged U8 list is still used.
                try
                {
                    // 叠加本机存货缓存中手工维护的规格说明（该字段 U8 视图不提供）
                    Dictionary<string, string> specByCode = (await Task.Run(
                            delegate { return InventoryCacheService.Load(); }))
                        .Where(delegate (InventorySuggestion x)
                        {
                            return !string.IsNullOrWhiteSpace(x.SpecNote);
                        })
                        .GroupBy(delegate (InventorySuggestion x) { return x.InvCode; },
                            StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(delegate (IGrouping<string, InventorySuggestion> g) { return g.Key; },
                            delegate (IGrouping<string, InventorySuggestion> g)
                            {
                                return g.First().SpecNote;
                            }, StringComparer.OrdinalIgnoreCase);
                    if (specByCode.Count > 0)
                    {
                        foreach (InventorySuggestion item in loaded)
                        {
                            string spec;
                            if (string.IsNullOrWhiteSpace(item.SpecNote)
                                && specByCode.TryGetValue(item.InvCode, out spec))
                            {
                                item.SpecNote = spec;
                                // SearchUpper is rebuilt so the lowest Score tier can match the
                                // merged note. Code and name did not change, so their upper-case
                                // forms are left as they are.
                                item.SearchUpper = (item.InvCode + " " + item.InvName + " "
                                    + item.InvStd + " " + spec).ToUpperInvariant();
                            }
                        }
                    }
                }
                catch (Exception mergeEx)
                {
                    LogService.Error("合并本地规格说明失败", mergeEx);
                }
                // The new list replaces the catalog only after the merge. The category store is
                // rebuilt from the same list, so its filters match the new categories.
                _catalog = loaded;
                _categoryStore?.Build(loaded);
                IsOffline = false;
                CatalogSourceText = "U8 实时数据";
                OnPropertyChanged("CatalogSourceText");
                OnPropertyChanged("U8ItemCountText");
                StatusMessage = "就绪";
                LogService.Info(string.Format("U8 存货加载成功：{0} 条", loaded.Count));
                // Runs after the catalog is in place. It fills missing row data from the fresh
                // list and can mark the data dirty.
                int refreshed = RefreshCostsFromCatalog();
                if (refreshed > 0)
                {
                    StatusMessage = string.Format("就绪 · 已从存货档案补齐 {0} 行成本", refreshed);
                }
                try
                {
                    await Task.Run(delegate
                    {
                        // The saved cache includes the merged spec notes, so they survive the next
                        // U8 reload. A failure only logs; the loaded catalog stays in use.
                        InventoryCacheService.Save(loaded);
                    });
                }
                catch (Exception cacheEx)
                {
                    LogService.Error("保存本地存货缓存失败", cacheEx);
                }
            }
            catch (Exception ex)
            {
                IsOffline = true;
                LogService.Error("U8 存货加载失败", ex);
                if (!LoadLocalCache("U8 不可用"))
                {
                    // Reached only when the cache is also empty or unreadable. An empty catalog
                    // and a rebuilt category store leave manual entry as the only option.
                    _catalog = new List<InventorySuggestion>();
                    _categoryStore?.Build(_catalog);
                    CatalogSourceText = "无数据";
                    OnPropertyChanged("CatalogSourceText");
                    OnPropertyChanged("U8ItemCountText");
                    StatusMessage = "可手工录入";
                }
            }
            finally
            {
                // Runs on success and on failure, so the loading indicator always clears once the
                // online path has started.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Reads only the cache and leaves IsOffline as it is.
        /// </summary>
        public void ReloadFromLocalCache()
        {
            LoadLocalCache("本地文件");
        }

        /// <summary>
        /// 读取本地存货缓存。
        /// </summary>
        private bool LoadLocalCache(string reason)
        {
            // A read error or an empty cache returns false and leaves _catalog and the category
            // store untouched; the caller decides what to show instead.
            List<InventorySuggestion> cached;
            try
            {
                cached = InventoryCacheService.Load();
            }
            catch (Exception ex)
            {
                LogService.Error("读取本地存货缓存失败", ex);
                return false;
            }
            if (cached.Count == 0)
            {
                return false;
            }
            _catalog = cached;
            _categoryStore?.Build(cached);
            CatalogSourceText = "本地文件";
            OnPropertyChanged("CatalogSourceText");
            OnPropertyChanged("U8ItemCountText");
            StatusMessage = "已加载本地存货档案 " + cached.Count.ToString("N0") + " 条";
            LogService.Info(string.Format("本地存货档案加载：{0} 条（{1}）", cached.Count, reason));
            return true;
        }

        /// <summary>
        /// Material delete and move commands receive the row as their parameter. Anything that is
        /// not a MaterialRow becomes null and the handler returns. The workstation move commands
        /// are enabled only when the target index is in range.
        /// </summary>
        private void BuildCommands()
        {
            AddWorkstationCommand = new RelayCommand(delegate () { AddWorkstation(); });
            DeleteWorkstationCommand = new RelayCommand(delegate () { DeleteWorkstation(); });
            RenameWorkstationCommand = new RelayCommand(delegate () { RenameWorkstation(); }, delegate { return SelectedWorkstation != null; });
            DuplicateWorkstationCommand = new RelayCommand(delegate () { DuplicateWorkstation(); }, delegate { return SelectedWorkstation != null; });
            MoveWorkstationUpCommand = new RelayCommand(delegate () { MoveWorkstation(-1); }, delegate { return CanMoveWorkstation(-1); });
            MoveWorkstationDownCommand = new RelayCommand(delegate () { MoveWorkstation(1); }, delegate { return CanMoveWorkstation(1); });
            AddMaterialCommand = new RelayCommand(delegate () { AddMaterial(); });
            DeleteMaterialCommand = new RelayCommand(delegate (object p) { DeleteMaterial(p as MaterialRow); });
            MoveMaterialUpCommand = new RelayCommand(delegate (object p) { MoveMaterial(p as MaterialRow, -1); });
            MoveMaterialDownCommand = new RelayCommand(delegate (object p) { MoveMaterial(p as MaterialRow, 1); });
            CopyMaterialCommand = new RelayCommand(delegate () { CopyMaterial(); });
            PasteMaterialCommand = new RelayCommand(delegate () { PasteMaterials(); });
            ImportCommand = new RelayCommand(delegate () { Import(); });
            ExportCommand = new RelayCommand(delegate () { Export(); });
            ClearAllCommand = new RelayCommand(delegate () { ClearAll(); });
        }

        private void LoadFromRepository()
        {
            // Stops the project-field and station writes made during load from scheduling a save;
            // the finally restores it even if loading throws.
            _suppressDirty = true;
            try
            {
                List<Workstation> loaded = _repository.LoadAll();
                // An empty store starts with one default station and _workstationSeq 1, so the
                // first added station gets suffix 2.
                if (loaded.Count == 0)
                {
                    Workstation first = new Workstation
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        Name = "工位 1",
                        SortOrder = 0
                    };
                    Workstations.Add(first);
                    _workstationSeq = 1;
                    _dirty = false;
                }
                else
                {
                    foreach (Workstation station in loaded)
                    {
                        Workstations.Add(station);
                    }
                    // With three loaded stations, the next default name tries suffix 4 first.
                    _workstationSeq = loaded.Count;
                }
                (string Name, string Code) settings = _repository.LoadSettings();
                // Backing fields are set directly so loading does not mark dirty; the
                // notifications update the bound text boxes.
                _projectName = settings.Name;
                _projectCode = settings.Code;
                OnPropertyChanged("ProjectName");
                OnPropertyChanged("ProjectCode");
            }
            catch (Exception ex)
            {
                LogService.Error("加载本地数据失败", ex);
                DialogService.Error("数据加载失败", "加载本地数据失败，将使用空数据启动：" + Environment.NewLine + ex.Message);
                // On failure the settings are not loaded, so the project fields stay empty. At
                // least one station is guaranteed so the editor always has a selection target.
                if (Workstations.Count == 0)
                {
                    Workstations.Add(new Workstation { Id = Guid.NewGuid().ToString("N"), Name = "工位 1", SortOrder = 0 });
                }
            }
            finally
            {
                _suppressDirty = false;
            }
        }

        /// <summary>
        /// Called once at startup for the stations loaded from the repository. Stations added later
        /// are hooked by Workstations_CollectionChanged.
        /// </summary>
        private void AttachAll()
        {
            foreach (Workstation station in Workstations)
            {
                AttachStation(station);
                foreach (MaterialRow row in station.Materials)
                {
                    row.PropertyChanged += Material_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// Hooks a station's name changes, its row list and every current row, so any later edit
        /// reaches MarkDirty.
        /// </summary>
        private void AttachStation(Workstation station)
        {
            station.PropertyChanged += Station_PropertyChanged;
            station.Materials.CollectionChanged += Materials_CollectionChanged;
            foreach (MaterialRow row in station.Materials)
            {
                row.PropertyChanged += Material_PropertyChanged;
            }
        }

        private void Workstations_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // A Move puts the same item in both NewItems and OldItems. Attaching before detaching
            // leaves the subscription counts of the station and its rows unchanged. A Clear (Reset)
            // fills neither list.
            if (e.NewItems != null)
            {
                // Each added station, including one re-reported by a Move, is hooked before any
                // removed one is unhooked.
                foreach (Workstation station in e.NewItems)
                {
                    AttachStation(station);
                }
            }
            if (e.OldItems != null)
            {
                foreach (Workstation station in e.OldItems)
                {
                    station.PropertyChanged -= Station_PropertyChanged;
                    station.Materials.CollectionChanged -= Materials_CollectionChanged;
                    foreach (MaterialRow row in station.Materials)
                    {
                        row.PropertyChanged -= Material_PropertyChanged;
                    }
                }
            }
            // Any structural change to the station list refreshes the counters and schedules a
            // save.
            RefreshCounters();
            MarkDirty();
        }

        private void Station_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Name changes count. SortOrder rewrites from MoveWorkstation do not mark dirty
            // here, but the Move itself raises a collection change that does.
            if (e.PropertyName == "Name")
            {
                if (sender == SelectedWorkstation)
                {
                    OnPropertyChanged("CurrentWorkstationName");
                }
                MarkDirty();
            }
        }

        /// <summary>
        /// Shared by the row lists of every station. Adds and removes in any station, not only the
        /// selected one, refresh the counters and schedule a save.
        /// </summary>
        private void Materials_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (object item in e.NewItems)
                {
                    ((MaterialRow)item).PropertyChanged += Material_PropertyChanged;
                }
            }
            if (e.OldItems != null)
            {
                foreach (object item in e.OldItems)
                {
                    ((MaterialRow)item).PropertyChanged -= Material_PropertyChanged;
                }
            }
            RefreshCounters();
            MarkDirty();
        }

        private void Material_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // LineNo is skipped because Renumber rewrites it on many rows after a delete or move;
            // that delete or move already marks dirty through the collection event.
            if (e.PropertyName != "LineNo")
            {
                MarkDirty();
            }
            if (e.PropertyName == "Quantity")
            {
                OnPropertyChanged("TotalQuantityText");
            }
        }

        private void MarkDirty()
        {
            // Suppressed periods leave _dirty unchanged; the caller calls MarkDirty afterwards if
            // the rebuilt state must be saved.
            if (_suppressDirty)
            {
                return;
            }
            _dirty = true;
            StatusMessage = "有未保存的更改";
            _saveTimer.Stop();
            _saveTimer.Start();
        }

        /// <summary>
        /// The snapshot is cloned on the UI thread before the await, so the worker thread never
        /// reads the live collections. _dirty is cleared before the write, so an edit made during
        /// the write sets it again and the finally schedules another save.
        /// </summary>
        private async Task SaveAsync()
        {
            if (_suppressDirty || !_dirty)
            {
                return;
            }
            if (_saveInFlight)
            {
                // If a tick comes in while a write runs, the request is remembered. When the write
                // finishes, the timer is restarted and the next tick saves the newer state.
                _pendingSave = true;
                return;
            }
            _saveInFlight = true;
            _dirty = false;
            List<Workstation> snapshot = Clone(Workstations);
            string projectName = ProjectName;
            string projectCode = ProjectCode;
            try
            {
                await Task.Run(delegate
                {
                    lock (_saveLock)
                    {
                        _repository.SaveAll(snapshot);
                        _repository.SaveSettings(projectName, projectCode);
                    }
                });
                MarkSaved();
                LogService.Info(string.Format("自动保存完成：{0} 个工位", snapshot.Count));
            }
            catch (Exception ex)
            {
                // A failure restores the dirty flag, so the finally restarts the timer and the
                // save is retried every 800 ms until it succeeds.
                _dirty = true;
                StatusMessage = "保存失败：" + ex.Message;
                LogService.Error("自动保存失败", ex);
            }
            finally
            {
                _saveInFlight = false;
                if (_pendingSave || _dirty)
                {
                    _pendingSave = false;
                    _saveTimer.Stop();
                    _saveTimer.Start();
                }
            }
        }

        private void MarkSaved()
        {
            // Local time of day only, with seconds, for example 14:05:09.
            LastSavedText = "已保存 " + DateTime.Now.ToString("HH:mm:ss");
            StatusMessage = "已自动保存";
        }

        /// <summary>
        /// A deep copy of stations and rows. Later edits to the live objects cannot change a
        /// snapshot being written, and the copies carry no event subscriptions.
        /// </summary>
        private static List<Workstation> Clone(IEnumerable<Workstation> stations)
        {
            List<Workstation> clone = new List<Workstation>();
            foreach (Workstation src in stations)
            {
                Workstation copy = new Workstation
                {
                    Id = src.Id,
                    Name = src.Name,
                    SortOrder = src.SortOrder
                };
                foreach (MaterialRow row in src.Materials)
                {
                    copy.Materials.Add(new MaterialRow
                    {
                        LineNo = row.LineNo,
                        InvCode = row.InvCode,
                        InvName = row.InvName,
                        InvStd = row.InvStd,
                        SpecNote = row.SpecNote,
                        LatestCost = row.LatestCost,
                        Quantity = row.Quantity,
                        Remark = row.Remark,
                        IsManual = row.IsManual
                    });
                }
                clone.Add(copy);
            }
            return clone;
        }

        /// <summary>
        /// The count and total properties are computed on read, so raising their names is enough to
        /// refresh them.
        /// </summary>
        private void RefreshCounters()
        {
            OnPropertyChanged("WorkstationCountText");
            OnPropertyChanged("MaterialCountText");
            OnPropertyChanged("TotalQuantityText");
        }


        /// <summary>
        /// 用当前 U8 档案补齐已录入行缺失的成本/名称/规格（按料号）。
        /// </summary>
        public int RefreshCostsFromCatalog()
        {
            // With no catalog, or a catalog whose codes are all blank, nothing is touched and 0 is
            // returned.
            if (_catalog == null || _catalog.Count == 0 || Workstations == null)
            {
                return 0;
            }
            Dictionary<string, InventorySuggestion> byCode =
                new Dictionary<string, InventorySuggestion>(StringComparer.OrdinalIgnoreCase);
            // Codes are trimmed and matched ignoring case. When the catalog repeats a code, the
            // first entry wins.
            foreach (InventorySuggestion item in _catalog)
            {
                string code = (item.InvCode ?? string.Empty).Trim();
                if (code.Length > 0 && !byCode.ContainsKey(code))
                {
                    byCode.Add(code, item);
                }
            }
            if (byCode.Count == 0)
            {
                return 0;
            }
            int updated = 0;
            // Covers rows in every station, not only the selected one. Rows whose trimmed code has
            // no catalog match are skipped.
            foreach (Workstation station in Workstations)
            {
                foreach (MaterialRow row in station.Materials)
                {
                    string code = (row.InvCode ?? string.Empty).Trim();
                    InventorySuggestion match;
                    if (code.Length == 0 || !byCode.TryGetValue(code, out match))
                    {
                        continue;
                    }
                    bool changed = false;
                    // A cost of zero counts as missing, so a row costed at 0 takes the catalog
                    // cost when the catalog has a non-zero one. Blank text fields are filled the
                    // same way, and filled values are never overwritten.
                    if (row.LatestCost == 0m && match.LatestCost != 0m)
                    {
                        row.LatestCost = match.LatestCost;
                        changed = true;
                    }
                    if (string.IsNullOrWhiteSpace(row.InvName) && !string.IsNullOrWhiteSpace(match.InvName))
                    {
                        row.InvName = match.InvName;
                        changed = true;
                    }
                    if (string.IsNullOrWhiteSpace(row.InvStd) && !string.IsNullOrWhiteSpace(match.InvStd))
                    {
                        row.InvStd = match.InvStd;
                        changed = true;
                    }
                    if (string.IsNullOrWhiteSpace(row.SpecNote) && !string.IsNullOrWhiteSpace(match.SpecNote))
                    {
                        row.SpecNote = match.SpecNote;
                        changed = true;
                    }
                    if (changed)
                    {
                        // Each row counts once however many of its fields were filled. A row that
                        // gets both cost and name adds 1.
                        updated++;
                    }
                }
            }
            if (updated > 0)
            {
                LogService.Info(string.Format("已从存货档案补齐 {0} 行成本/资料", updated));
                // Setting row properties already marks dirty through Material_PropertyChanged;
                // this call also covers the case where those events were suppressed.
                MarkDirty();
            }
            return updated;
        }

        private void UpdateSuggestions()
        {
            // Cleared before the blank check, so emptying the search box also empties the list.
            Suggestions.Clear();

            string trimmed = (_searchText ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                IsSearchOpen = false;
                SuggestionCountText = string.Empty;
                return;
            }
            string upper = trimmed.ToUpperInvariant();
            List<KeyValuePair<InventorySuggestion, int>> scored =
                new List<KeyValuePair<InventorySuggestion, int>>();
            foreach (InventorySuggestion item in _catalog)
            {
                if (_categoryStore != null && !_categoryStore.IsAllowed(item.Category))
                {
                    continue;
                }
                int score = Score(item, upper);
                if (score > 0)
                {
                    scored.Add(new KeyValuePair<InventorySuggestion, int>(item, score));
                }
            }
            int total = scored.Count;
            // The visible list is capped at 2000. With 3500 matches, the top 2000 are shown and
            // the count text states both numbers.
            int limit = Math.Min(total, 2000);
            foreach (KeyValuePair<InventorySuggestion, int> pair in scored
                .OrderByDescending(delegate (KeyValuePair<InventorySuggestion, int> x) { return x.Value; })
                .ThenBy(delegate (KeyValuePair<InventorySuggestion, int> x) { return x.Key.InvCode; }, StringComparer.OrdinalIgnoreCase)
                .Take(limit))
            {
                Suggestions.Add(pair.Key);
            }
            if (total == 0)
            {
                SuggestionCountText = string.Empty;
            }
            else
            {
                SuggestionCountText = total > limit
                    ? "匹配 " + total.ToString("N0") + " 条，显示前 " + limit.ToString("N0") + " 条"
                    : "共 " + total.ToString("N0") + " 条";
            }
            // The popup opens only when at least one item matched.
            IsSearchOpen = total > 0;
        }

        /// <summary>
        /// Ranks a match by where the query occurs: exact code 1000, code prefix 800, exact name
        /// 700, name prefix 560, name substring 420, and anywhere in the combined search text 260.
        /// Otherwise it returns 0, which callers drop. For query "AB", code "AB12" scores 800.
        /// Comparisons are ordinal on pre-uppercased fields, so the query must already be
        /// upper-case.
        /// </summary>
        private static int Score(InventorySuggestion item, string upper)
        {
            string code = item.CodeUpper ?? string.Empty;
            string name = item.NameUpper ?? string.Empty;
            if (code.Length == upper.Length && string.Equals(code, upper, StringComparison.Ordinal))
            {
                return 1000;
            }
            if (code.StartsWith(upper, StringComparison.Ordinal))
            {
                return 800;
            }
            if (name.Length == upper.Length && string.Equals(name, upper, StringComparison.Ordinal))
            {
                return 700;
            }
            if (name.StartsWith(upper, StringComparison.Ordinal))
            {
                return 560;
            }
            if (name.IndexOf(upper, StringComparison.Ordinal) >= 0)
            {
                return 420;
            }
            // The last tier searches the combined code, name, spec and note text, so a query found
            // only in the spec note still matches, at the lowest score.
            string search = item.SearchUpper ?? string.Empty;
            return search.IndexOf(upper, StringComparison.Ordinal) >= 0 ? 260 : 0;
        }

        private void AddFromSuggestion(InventorySuggestion suggestion)
        {
            // Checked first, so requests during the suppression window are logged and dropped even
            // outside summary mode.
            if (DateTime.Now < _suppressAddUntil)
            {
                LogService.Info("已忽略弹窗期间的下拉添加请求");
                return;
            }
            if (_isSummaryMode || SelectedWorkstation == null)
            {
                return;
            }
            // LineNo is count plus 1, which relies on the rows being numbered 1..n. Renumber keeps
            // them that way after deletes and moves.
            SelectedWorkstation.Materials.Add(new MaterialRow
            {
                LineNo = SelectedWorkstation.Materials.Count + 1,
                InvCode = suggestion.InvCode,
                InvName = suggestion.InvName,
                InvStd = suggestion.InvStd,
                SpecNote = suggestion.SpecNote,
                LatestCost = suggestion.LatestCost,
                Quantity = suggestion.DefaultQuantity,
                IsManual = false
            });
            StatusMessage = "已添加物料：" + suggestion.InvCode;
        }

        private bool IsNameTaken(string name, Workstation except)
        {
            // Names are compared trimmed and ignoring case. A blank name never counts as taken, so
            // several stations can have blank names.
            string target = (name ?? string.Empty).Trim();
            if (target.Length == 0)
            {
                return false;
            }
            foreach (Workstation w in Workstations)
            {
                // The excluded station is matched by reference, so renaming a station to its own
                // current name is allowed.
                if (!ReferenceEquals(w, except)
                    && string.Equals((w.Name ?? string.Empty).Trim(), target, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private string MakeUniqueName(string baseName)
        {
            // If "X" is taken, it tries "X 2", then "X 3", and so on until a free name is found.
            string candidate = baseName;
            int suffix = 2;
            while (IsNameTaken(candidate, null))
            {
                candidate = baseName + " " + suffix;
                suffix++;
            }
            return candidate;
        }

        private void ClearAll()
        {
            // The last argument to Confirm is true here, as it is for station deletion.
            if (!DialogService.Confirm(
                "清空数据",
                "确定清空项目名称、项目编码，以及全部工位和物料吗？" + Environment.NewLine + "该操作不可恢复。",
                "清空", "取消", true))
            {
                return;
            }
            // 吃饭保险：清空前先整库备份，误操作可从备份目录找回
            try
            {
                // The backup is made after confirmation and before any change. A failed backup is
                // only logged, and the clear still goes ahead.
                string backupPath = DatabaseBackupService.Snapshot(_repository, "clear");
                LogService.Info("清空前已备份数据库：" + backupPath);
            }
            catch (Exception ex)
            {
                LogService.Error("清空前备份数据库失败", ex);
            }
            // Within this block, resetting the project fields and clearing stations schedules no
            // save.
            _suppressDirty = true;
            try
            {
                ProjectName = string.Empty;
                ProjectCode = string.Empty;
                Workstations.Clear();
                // A Clear raises a reset with no OldItems, so clearing the selection here makes
                // Materials return null before the new station exists.
                SelectedWorkstation = null;
                _workstationSeq = 1;
            }
            finally
            {
                _suppressDirty = false;
            }
            // Added after suppression ends, so the collection handler hooks it and schedules a
            // save. The explicit MarkDirty below schedules one as well.
            Workstation first = new Workstation
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = "工位 1",
                SortOrder = 0
            };
            Workstations.Add(first);
            SelectedWorkstation = first;
            RefreshCounters();
            MarkDirty();
            StatusMessage = "已清空项目信息与工位清单";
        }

        private void AddWorkstation()
        {
            // Incremented before use and past every taken name: with the counter at 3 and suffix 4
            // already used, the new station gets suffix 5.
            _workstationSeq++;
            while (IsNameTaken("新工位 " + _workstationSeq, null))
            {
                _workstationSeq++;
            }
            Workstation station = new Workstation
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = "新工位 " + _workstationSeq,
                SortOrder = Workstations.Count
            };
            Workstations.Add(station);
            SelectedWorkstation = station;
            StatusMessage = "已新增工位：" + station.Name;
            // Opens the rename dialog at once; cancelling it keeps the default name.
            RenameWorkstation();
        }

        private void RenameWorkstation()
        {
            Workstation station = SelectedWorkstation;
            if (station == null)
            {
                return;
            }
            // Each retry opens the dialog with the last value typed, not the original name.
            string current = station.Name;
            while (true)
            {
                InputDialog dialog = new InputDialog("重命名工位", current);
                dialog.Owner = Application.Current.MainWindow;
                if (dialog.ShowDialog() != true)
                {
                    return;
                }
                current = (dialog.Value ?? string.Empty).Trim();
                // A blank value is never treated as a duplicate, so an empty name is accepted.
                if (!IsNameTaken(current, station))
                {
                    break;
                }
                DialogService.Warning("名称重复", "已存在同名工位「" + current + "」，请换一个名称。");
            }
            // Assigned only after a unique value is confirmed; the change reaches MarkDirty
            // through Station_PropertyChanged.
            station.Name = current;
            StatusMessage = "工位已重命名为：" + current;
        }

        private void DuplicateWorkstation()
        {
            Workstation source = SelectedWorkstation;
            if (source == null)
            {
                return;
            }
            // Copies every row with fresh objects, so editing the copy never changes the source.
            // The name gets a copy suffix, made unique by MakeUniqueName.
            Workstation copy = new Workstation
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = MakeUniqueName(source.Name + " 副本"),
                SortOrder = source.SortOrder + 1
            };
            foreach (MaterialRow row in source.Materials)
            {
                copy.Materials.Add(new MaterialRow
                {
                    LineNo = row.LineNo,
                    InvCode = row.InvCode,
                    InvName = row.InvName,
                    InvStd = row.InvStd,
                    SpecNote = row.SpecNote,
                    LatestCost = row.LatestCost,
                    Quantity = row.Quantity,
                    Remark = row.Remark,
                    IsManual = row.IsManual
                });
            }
            int index = Workstations.IndexOf(source);
            // Inserted directly after the source. The collection handler hooks the copy and its
            // rows and schedules a save.
            Workstations.Insert(index + 1, copy);
            SelectedWorkstation = copy;
            StatusMessage = "已复制工位：" + copy.Name;
        }

        private bool CanMoveWorkstation(int delta)
        {
            if (SelectedWorkstation == null)
            {
                return false;
            }
            // IndexOf returns -1 if the selected station is not in the list.
            int index = Workstations.IndexOf(SelectedWorkstation);
            int target = index + delta;
            return target >= 0 && target < Workstations.Count;
        }

        private void MoveWorkstation(int delta)
        {
            Workstation station = SelectedWorkstation;
            if (station == null)
            {
                return;
            }
            int index = Workstations.IndexOf(station);
            int target = index + delta;
            if (target < 0 || target >= Workstations.Count)
            {
                return;
            }
            // Move raises a single collection change, which schedules the save. SortOrder is then
            // rewritten 0..n-1 so the stored order matches list order: moving index 2 up gives it
            // SortOrder 1.
            Workstations.Move(index, target);
            for (int i = 0; i < Workstations.Count; i++)
            {
                Workstations[i].SortOrder = i;
            }
            SelectedWorkstation = station;
            StatusMessage = "工位顺序已调整";
        }

        private void DeleteWorkstation()
        {
            if (SelectedWorkstation == null)
            {
                return;
            }
            // The last station cannot be deleted, so Workstations is never empty after this
            // command.
            if (Workstations.Count <= 1)
            {
                DialogService.Warning("无法删除", "至少需要保留一个工位。");
                return;
            }
            string name = SelectedWorkstation.Name;
            int materialCount = SelectedWorkstation.Materials.Count;
            // The warning names how many rows will be deleted with the station.
            string confirmText = materialCount > 0
                ? string.Format("确定删除工位「{0}」吗？\n该工位下的 {1} 行物料会一并删除，且不可恢复。", name, materialCount)
                : "确定删除工位「" + name + "」吗？";
            if (!DialogService.Confirm("删除工位", confirmText, "删除", "取消", true))
            {
                return;
            }
            int index = Workstations.IndexOf(SelectedWorkstation);
            Workstations.Remove(SelectedWorkstation);
            // Selects the station that now occupies the deleted index, or the last one. Deleting
            // index 2 of 3 leaves 2 stations and selects index min(2, 1) = 1.
            SelectedWorkstation = Workstations[Math.Min(index, Workstations.Count - 1)];
            StatusMessage = "已删除工位：" + name;
        }

        public void SuppressMaterialAddFor(TimeSpan duration)
        {
            // Blocks AddFromSuggestion and AddMaterialRow until now plus duration, measured on the
            // local clock.
            _suppressAddUntil = DateTime.Now.Add(duration);
        }

        public MaterialRow AddMaterialRow()
        {
            // Returns null in three cases: inside the suppression window, in summary mode, or with
            // no station selected. Callers must handle null.
            if (DateTime.Now < _suppressAddUntil)
            {
                LogService.Info("已忽略弹窗关闭后的新增物料请求");
                return null;
            }
            // 汇总表为只读聚合视图，禁止改动真实数据
            if (_isSummaryMode || SelectedWorkstation == null)
            {
                return null;
            }
            // A manual row starts with quantity 1 and no code, and it becomes the selected row.
            MaterialRow row = new MaterialRow
            {
                LineNo = SelectedWorkstation.Materials.Count + 1,
                Quantity = 1m,
                IsManual = true
            };
            SelectedWorkstation.Materials.Add(row);
            SelectedMaterial = row;
            StatusMessage = "已新增物料行，可直接手工录入";
            return row;
        }

        private void AddMaterial()
        {
            AddMaterialRow();
        }

        private void DeleteMaterial(MaterialRow row)
        {
            if (row == null || SelectedWorkstation == null)
            {
                return;
            }
            // Renumbering after removal keeps LineNo at 1..n. Those LineNo changes do not mark
            // dirty; the removal itself does.
            SelectedWorkstation.Materials.Remove(row);
            Renumber(SelectedWorkstation);
            StatusMessage = "已删除物料行：" + row.InvCode;
        }

        private void MoveMaterial(MaterialRow row, int delta)
        {
            if (row == null || SelectedWorkstation == null)
            {
                return;
            }
            // A row not in the selected station gives index -1 and is ignored, as is a move past
            // either end.
            int index = SelectedWorkstation.Materials.IndexOf(row);
            int target = index + delta;
            if (index < 0 || target < 0 || target >= SelectedWorkstation.Materials.Count)
            {
                return;
            }
            SelectedWorkstation.Materials.Move(index, target);
            Renumber(SelectedWorkstation);
            SelectedMaterial = row;
            StatusMessage = "物料顺序已调整";
        }

        /// <summary>
        /// Sets each LineNo to its position plus 1.
        /// </summary>
        private static void Renumber(Workstation station)
        {
            for (int i = 0; i < station.Materials.Count; i++)
            {
                station.Materials[i].LineNo = i + 1;
            }
        }

        /// <summary>
        /// Items that are not rows are skipped. Each row becomes seven tab-separated cells and rows
        /// are joined with CRLF. Cost goes through CostVisibility.Mask before formatting, and
        /// quantity has one decimal. N formats add group separators, such as 1,234.5 in English
        /// cultures; PasteMaterials removes commas before parsing. Works in summary mode too, since
        /// it only reads.
        /// </summary>
        public void CopyRows(System.Collections.IList rows)
        {
            List<MaterialRow> targets = new List<MaterialRow>();
            if (rows != null)
            {
                foreach (object item in rows)
                {
                    MaterialRow row = item as MaterialRow;
                    if (row != null)
                    {
                        targets.Add(row);
                    }
                }
            }
            if (targets.Count == 0)
            {
                StatusMessage = "请先选择要复制的物料行";
                return;
            }
            IEnumerable<string> lines = targets.Select(delegate (MaterialRow row)
            {
                return string.Join("\t", new string[]
                {
                    row.InvCode,
                    row.InvName,
                    row.InvStd,
                    row.SpecNote,
                    CostVisibility.Mask(row.LatestCost).ToString("N2"),
                    row.Quantity.ToString("N1"),
                    row.Remark
                });
            });
            try
            {
                // A clipboard error is reported in the status bar, not thrown.
                Clipboard.SetText(string.Join("\r\n", lines));
                StatusMessage = targets.Count > 1
                    ? "已复制 " + targets.Count + " 行物料"
                    : "已复制物料：" + (targets[0].InvCode ?? string.Empty);
            }
            catch (Exception ex)
            {
                StatusMessage = "复制失败：" + ex.Message;
            }
        }

        public void DeleteRows(System.Collections.IList rows)
        {
            // 汇总表只读；无工位时无删除目标
            if (_isSummaryMode || SelectedWorkstation == null || rows == null)
            {
                return;
            }
            // Rows are copied into a separate list first, so removing them does not change the
            // collection being enumerated when rows reflects the current selection.
            List<MaterialRow> targets = new List<MaterialRow>();
            foreach (object item in rows)
            {
                MaterialRow row = item as MaterialRow;
                if (row != null)
                {
                    targets.Add(row);
                }
            }
            if (targets.Count == 0)
            {
                return;
            }
            foreach (MaterialRow row in targets)
            {
                SelectedWorkstation.Materials.Remove(row);
            }
            // One renumber after all removals. Each Remove raises its own collection change, and
            // the save debounce merges them.
            Renumber(SelectedWorkstation);
            StatusMessage = targets.Count > 1
                ? "已删除 " + targets.Count + " 行物料"
                : "已删除物料行：" + (targets[0].InvCode ?? string.Empty);
        }

        private void CopyMaterial()
        {
            // Single-row version of CopyRows with the same seven-column layout.
            MaterialRow row = SelectedMaterial;
            if (row == null)
            {
                StatusMessage = "请先选择要复制的物料行";
                return;
            }
            string text = string.Join("\t", new string[]
            {
                row.InvCode,
                row.InvName,
                row.InvStd,
                row.SpecNote,
                CostVisibility.Mask(row.LatestCost).ToString("N2"),
                row.Quantity.ToString("N1"),
                row.Remark
            });
            try
            {
                Clipboard.SetText(text);
                StatusMessage = "已复制物料：" + row.InvCode;
            }
            catch (Exception ex)
            {
                StatusMessage = "复制失败：" + ex.Message;
            }
        }

        private void PasteMaterials()
        {
            // 汇总表只读；无工位时无粘贴目标
            if (_isSummaryMode || SelectedWorkstation == null)
            {
                return;
            }
            string clipboard;
            try
            {
                clipboard = Clipboard.GetText();
            }
            catch (Exception ex)
            {
                StatusMessage = "粘贴失败：" + ex.Message;
                return;
            }
            if (string.IsNullOrWhiteSpace(clipboard))
            {
                StatusMessage = "剪贴板为空";
                return;
            }
            // CRLF and lone CR are both turned into LF, and blank lines are dropped, so text
            // copied on any platform splits the same way.
            string[] lines = clipboard.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
                .Where(delegate (string line) { return !string.IsNullOrWhiteSpace(line); })
                .ToArray();
            int added = 0;
            foreach (string line in lines)
            {
                string[] cells = line.Split('\t');
                // Lines with fewer than 5 cells are skipped. With 7 or more cells, the spec note
                // is cell 3 and cost and quantity are cells 4 and 5. With 5 or 6 cells, cost and
                // quantity are cells 3 and 4, and a 6th cell is the remark. For
                // "A\tB\tC\t1,200.00\t2.0\tR", cost is 1200, quantity 2 and remark R.
                if (cells.Length >= 5)
                {
                    // 两种布局：料号/名称/规格/[规格说明]/成本/数量/备注
                    bool withNote = cells.Length >= 7;
                    int costIdx = withNote ? 4 : 3;
                    int qtyIdx = withNote ? 5 : 4;
                    decimal cost;
                    // Commas are stripped to undo N formatting. The parse uses the current
                    // culture, and a value that does not parse leaves 0.
                    decimal.TryParse(cells[costIdx].Replace(",", string.Empty).Trim(), out cost);
                    decimal qty;
                    decimal.TryParse(cells[qtyIdx].Replace(",", string.Empty).Trim(), out qty);
                    string code = cells[0].Trim();
                    // Added rows are flagged manual unless their code exists in the catalog,
                    // compared ignoring case.
                    SelectedWorkstation.Materials.Add(new MaterialRow
                    {
                        LineNo = SelectedWorkstation.Materials.Count + 1,
                        InvCode = code,
                        InvName = cells[1].Trim(),
                        InvStd = cells[2].Trim(),
                        SpecNote = withNote ? cells[3].Trim() : string.Empty,
                        LatestCost = cost,
                        Quantity = qty,
                        Remark = cells.Length > qtyIdx + 1 ? cells[qtyIdx + 1].Trim() : string.Empty,
                        IsManual = !_catalog.Any(delegate (InventorySuggestion c)
                        {
                            return c.InvCode.Equals(code, StringComparison.OrdinalIgnoreCase);
                        })
                    });
                    added++;
                }
            }
            StatusMessage = added > 0 ? string.Format("已粘贴 {0} 行", added) : "未识别到可粘贴的数据（需 Tab 分隔的 5 列以上）";
        }

        private bool ValidateProject()
        {
            // Rules are checked in order and only the first failure is shown. The code is limited
            // to 50 characters and may not contain CR or LF.
            if (string.IsNullOrWhiteSpace(ProjectName))
            {
                DialogService.Warning("缺少项目信息", "请先填写「项目名称」，再执行导入或导出。");
                return false;
            }
            if (string.IsNullOrWhiteSpace(ProjectCode))
            {
                DialogService.Warning("缺少项目信息", "请先填写「项目编码」，再执行导入或导出。");
                return false;
            }
            if (ProjectCode.Length > 50)
            {
                DialogService.Warning("项目编码不合法", "项目编码不能超过 50 个字符。");
                return false;
            }
            if (ProjectCode.IndexOf('\n') >= 0 || ProjectCode.IndexOf('\r') >= 0)
            {
                DialogService.Warning("项目编码不合法", "项目编码不能包含换行。");
                return false;
            }
            return true;
        }

        /// <summary>
        /// 成本不可见时，导出副本的成本统一置 0。
        /// </summary>
        private List<Workstation> BuildExportStations()
        {
            // When costs are visible, the export gets the live station objects in a new list.
            // Otherwise it gets deep copies with every cost set to 0, and the originals are left
            // untouched.
            if (CostVisibility.IsVisible)
            {
                return Workstations.ToList();
            }
            List<Workstation> sanitized = new List<Workstation>();
            foreach (Workstation src in Workstations)
            {
                Workstation copy = new Workstation
                {
                    Id = src.Id,
                    Name = src.Name,
                    SortOrder = src.SortOrder
                };
                foreach (MaterialRow row in src.Materials)
                {
                    copy.Materials.Add(new MaterialRow
                    {
                        LineNo = row.LineNo,
                        InvCode = row.InvCode,
                        InvName = row.InvName,
                        InvStd = row.InvStd,
                        SpecNote = row.SpecNote,
                        LatestCost = 0m,
                        Quantity = row.Quantity,
                        Remark = row.Remark,
                        IsManual = row.IsManual
                    });
                }
                sanitized.Add(copy);
            }
            return sanitized;
        }

        private void Export()
        {
            if (!ValidateProject())
            {
                return;
            }
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Title = "导出 BOM";
            dialog.Filter = "Excel 工作簿 (*.xlsx)|*.xlsx";
            // The suggested name is trimmed code, trimmed name and local time to the minute, such
            // as P01_Line_ followed by twelve digits for year through minute.
            dialog.FileName = string.Format("{0}_{1}_{2:yyyyMMddHHmm}.xlsx", ProjectCode.Trim(), ProjectName.Trim(), DateTime.Now);
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            try
            {
                // Export goes through the same cost masking as the backup export.
                ExcelExportService.Export(dialog.FileName, ProjectName.Trim(), ProjectCode.Trim(), BuildExportStations());
                StatusMessage = "已导出：" + Path.GetFileName(dialog.FileName);
                LogService.Info("导出成功：" + dialog.FileName);
                DialogService.Success("导出完成", "文件已保存：" + Environment.NewLine + dialog.FileName);
            }
            catch (Exception ex)
            {
                StatusMessage = "导出失败：" + ex.Message;
                LogService.Error("导出失败：" + dialog.FileName, ex);
                DialogService.Error("导出失败", ex.Message);
            }
        }

        private void Import()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "导入 BOM";
            dialog.Filter = "Excel 工作簿 (*.xlsx)|*.xlsx";
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            ImportResult result;
            try
            {
                // A read exception aborts before any change. An import that returns errors and no
                // stations also aborts. If at least one station came back, the import continues.
                result = ExcelImportService.Import(dialog.FileName);
            }
            catch (Exception ex)
            {
                LogService.Error("导入读取失败：" + dialog.FileName, ex);
                DialogService.Error("导入失败", "读取文件失败：" + ex.Message);
                return;
            }
            if (result.Errors.Count > 0 && result.Stations.Count == 0)
            {
                DialogService.Error("导入失败", string.Join(Environment.NewLine, result.Errors));
                return;
            }
            // The chosen project info is applied only once the import goes ahead, so a cancelled
            // import keeps the current values and the backup is labelled with them.
            string projectName = ProjectName;
            // Name and code are compared ordinally; if either differs, the user chooses whether
            // the file values replace the current ones.
            string projectCode = ProjectCode;
            if (!string.IsNullOrWhiteSpace(result.ProjectName))
            {
                bool mismatch = !string.Equals(result.ProjectName, ProjectName, StringComparison.Ordinal)
                    || !string.Equals(result.ProjectCode, ProjectCode, StringComparison.Ordinal);
                if (mismatch)
                {
                    if (DialogService.Confirm(
                        "项目信息不一致",
                        "文件中的项目信息与当前不一致：" + Environment.NewLine
                        + "文件名：" + result.ProjectName + Environment.NewLine
                        + "文件编码：" + result.ProjectCode + Environment.NewLine + Environment.NewLine
                        + "是否用文件中的项目信息覆盖当前值？",
                        "用文件覆盖", "保留当前", false))
                    {
                        projectName = result.ProjectName;
                        projectCode = result.ProjectCode;
                    }
                }
            }
            else if (string.IsNullOrWhiteSpace(ProjectName))
            {
                // 当前为空且文件无项目信息：以文件值填入
                projectName = result.ProjectName;
                projectCode = result.ProjectCode;
            }
            // 覆盖前强制备份选择：先导出当前数据，或显式确认不备份
            DialogOutcome backupChoice = DialogService.ConfirmWithCancel(
                "导入确认",
                "导入将清空当前所有工位与物料。是否先导出当前内容作为备份？",
                "先导出备份", "不导出，直接导入", "取消导入", false);
            // Cancel stops the import. Choosing to back up first also stops it if validation
            // fails, the save dialog is cancelled or the export throws.
            if (backupChoice == DialogOutcome.Cancel)
            {
                return;
            }
            if (backupChoice == DialogOutcome.Yes && !TryExportBackup())
            {
                return;
            }
            // 吃饭保险：覆盖前先整库备份当前数据库，误导入可从备份目录找回
            try
            {
                // The database snapshot is taken before anything is replaced. A failure is only
                // logged and the import continues.
                string backupPath = DatabaseBackupService.Snapshot(_repository, "import");
                LogService.Info("导入前已备份数据库：" + backupPath);
            }
            catch (Exception ex)
            {
                LogService.Error("导入前备份数据库失败", ex);
            }
            // The project fields are set through their setters, so they mark dirty. The station
            // list is then rebuilt with suppression on, and the collection handler still hooks
            // each imported station.
            ProjectName = projectName;
            ProjectCode = projectCode;
            _suppressDirty = true;
            try
            {
                Workstations.Clear();
                foreach (Workstation station in result.Stations)
                {
                    Workstations.Add(station);
                }
            }
            finally
            {
                _suppressDirty = false;
            }
            // Selects the first imported station, or none if the file had none. One MarkDirty then
            // schedules a single save for the rebuilt data.
            SelectedWorkstation = Workstations.FirstOrDefault();
            RefreshCounters();
            MarkDirty();
            // Imported rows missing cost, name or spec are filled from the loaded catalog before
            // the result is reported.
            int refreshed = RefreshCostsFromCatalog();
            // The row total is summed from the imported stations, which are the same objects now
            // in Workstations.
            StatusMessage = string.Format("导入完成：{0} 个工位，", Workstations.Count)
                + result.Stations.Sum(delegate (Workstation s) { return s.Materials.Count; }) + " 行物料";
            if (refreshed > 0)
            {
                StatusMessage += string.Format("；已从存货档案补齐 {0} 行成本", refreshed);
            }
            LogService.Info(string.Format("导入完成：{0}，{1} 个工位，", dialog.FileName, Workstations.Count)
                + result.Stations.Sum(delegate (Workstation s) { return s.Materials.Count; }) + " 行");
            DialogService.Success("导入完成", StatusMessage);
        }

        /// <summary>
        /// Returns false if validation fails, the dialog is cancelled or the export throws; Import
        /// treats each of these as a reason to stop. The file name adds a backup label before the
        /// timestamp.
        /// </summary>
        private bool TryExportBackup()
        {
            if (!ValidateProject())
            {
                return false;
            }
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Title = "导出备份";
            dialog.Filter = "Excel 工作簿 (*.xlsx)|*.xlsx";
            dialog.FileName = string.Format("{0}_{1}_备份_{2:yyyyMMddHHmm}.xlsx", ProjectCode.Trim(), ProjectName.Trim(), DateTime.Now);
            if (dialog.ShowDialog() != true)
            {
                return false;
            }
            try
            {
                ExcelExportService.Export(dialog.FileName, ProjectName.Trim(), ProjectCode.Trim(), BuildExportStations());
                LogService.Info("导入前备份导出：" + dialog.FileName);
                return true;
            }
            catch (Exception ex)
            {
                LogService.Error("备份导出失败", ex);
                DialogService.Error("导出失败", "备份导出失败：" + ex.Message);
                return false;
            }
        }
    }
}
