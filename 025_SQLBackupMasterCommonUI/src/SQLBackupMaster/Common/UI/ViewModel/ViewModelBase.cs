using System;
using System.Linq.Expressions;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SQLBackupMaster.Common.UI.ViewModel
{
    /// <summary>
    /// Base of the view models: change notification by name (OnPropertyChanged), by expression
    /// (RaisePropertyChanged(() => Name)) and through SetProperty, all from ObservableObject.
    /// </summary>
    public abstract class ViewModelBase : ObservableObject
    {
        protected void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            OnPropertyChanged(((MemberExpression)propertyExpression.Body).Member.Name);
        }

        /// <summary>
        /// Tells the bindings that every property may have changed, after the model behind them
        /// was replaced.
        /// </summary>
        public virtual void Rebind()
        {
            OnPropertyChanged(string.Empty);
        }
    }
}
