/*
 * Holds one material line of a workstation as a bindable object. Every setter goes through
 * SetProperty with the property's own name, so edits made in a grid raise change notifications.
 * BomRepository and the Excel import and export read and write these fields one by one, and LineNo
 * is the key the repository sorts rows by when loading.
 */
using VIsionBomTool.ViewModels;

namespace VIsionBomTool.Models
{
    /// <summary>工位下的一行物料。</summary>
    public sealed class MaterialRow : ViewModelBase
    {
        private int _lineNo;
        private string _invCode;
        private string _invName;
        private string _invStd;
        private string _specNote;
        private decimal _latestCost;
        /// <summary>
        /// Kept as decimal, like LatestCost, so values round-trip exactly through the
        /// invariant-text columns of the local database.
        /// </summary>
        private decimal _quantity;
        private string _remark;
        private bool _isManual;

        public int LineNo
        {
            get { return _lineNo; }
            set { SetProperty(ref _lineNo, value, "LineNo"); }
        }

        public string InvCode
        {
            get { return _invCode; }
            set { SetProperty(ref _invCode, value, "InvCode"); }
        }

        public string InvName
        {
            get { return _invName; }
            set { SetProperty(ref _invName, value, "InvName"); }
        }

        public string InvStd
        {
            get { return _invStd; }
            set { SetProperty(ref _invStd, value, "InvStd"); }
        }

        public string SpecNote
        {
            get { return _specNote; }
            set { SetProperty(ref _specNote, value, "SpecNote"); }
        }

        public decimal LatestCost
        {
            get { return _latestCost; }
            set { SetProperty(ref _latestCost, value, "LatestCost"); }
        }

        public decimal Quantity
        {
            get { return _quantity; }
            set { SetProperty(ref _quantity, value, "Quantity"); }
        }

        public string Remark
        {
            get { return _remark; }
            set { SetProperty(ref _remark, value, "Remark"); }
        }

        /// <summary>手工录入（未从存货档案选取）。</summary>
        public bool IsManual
        {
            get { return _isManual; }
            set { SetProperty(ref _isManual, value, "IsManual"); }
        }
    }
}
