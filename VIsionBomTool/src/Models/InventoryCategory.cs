/*
 * Holds one inventory category's name and item count, plus a selection flag that raises change
 * notification through SetProperty so bound check boxes stay in step.
 */
using VIsionBomTool.ViewModels;

namespace VIsionBomTool.Models
{
    /// <summary>存货大类及其勾选状态。</summary>
    public sealed class InventoryCategory : ViewModelBase
    {
        private bool _isSelected;

        public string Name { get; set; }

        /// <summary>该大类下的存货条数。</summary>
        public int Count { get; set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetProperty(ref _isSelected, value, "IsSelected"); }
        }
    }
}
