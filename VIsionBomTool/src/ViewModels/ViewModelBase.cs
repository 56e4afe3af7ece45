/*
 * Raises PropertyChanged for the one named property when a setter stores a new value; view models
 * and editable rows derive from it and call SetProperty from their setters.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace VIsionBomTool.ViewModels
{
    /// <summary>属性变更通知的公共基类（视图模型与可编辑的数据行共用）。</summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Returns false and raises nothing when the value is unchanged.</summary>
        protected bool SetProperty<T>(ref T field, T value, string name)
        {
            // Uses the type's default equality, so for a reference type without its own Equals a
            // different instance with the same content still counts as a change.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            OnPropertyChanged(name);
            return true;
        }

        protected void OnPropertyChanged(string name)
        {
            // The delegate is copied first so a handler removed on another thread between the null
            // check and the call cannot leave a null to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
