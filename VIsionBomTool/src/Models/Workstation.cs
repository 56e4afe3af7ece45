/*
 * A named workstation that owns its material rows; only Name raises change notification, while Id
 * and SortOrder are set when the station is loaded or imported.
 */
using System.Collections.ObjectModel;
using VIsionBomTool.ViewModels;

namespace VIsionBomTool.Models
{
    /// <summary>工位：名称与其物料行。</summary>
    public sealed class Workstation : ViewModelBase
    {
        private string _name;

        public string Id { get; set; }

        public string Name
        {
            get { return _name; }
            set { SetProperty(ref _name, value, "Name"); }
        }

        public int SortOrder { get; set; }

        /// <summary>
        /// The collection is get-only and created once, so bindings to it stay valid; callers add
        /// and remove rows rather than replacing the list.
        /// </summary>
        public ObservableCollection<MaterialRow> Materials { get; } = new ObservableCollection<MaterialRow>();
    }
}
