// Stand-in for the Cybevel.Core view-model base: a CommunityToolkit ObservableRecipient that also
// keeps validation errors per property (INotifyDataErrorInfo).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Cybevel.Core.ViewModel
{
    public abstract class ViewModelBase : ObservableRecipient, INotifyDataErrorInfo
    {
        private readonly Dictionary<string, List<string>> errors = new Dictionary<string, List<string>>();

        public abstract string Name { get; }

        public bool HasErrors => errors.Count > 0;

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public void NotifyPropertyChanged(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }

        public IEnumerable GetErrors(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
                return errors.Values.SelectMany(list => list).ToList();
            return errors.TryGetValue(propertyName, out var list) ? list : Enumerable.Empty<string>();
        }

        protected void AddError(string propertyName, string error)
        {
            if (!errors.TryGetValue(propertyName, out var list))
                errors[propertyName] = list = new List<string>();
            if (!list.Contains(error))
            {
                list.Add(error);
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            }
        }

        protected void ClearErrors(string propertyName)
        {
            if (errors.Remove(propertyName))
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }
    }
}
