// Stand-in for the csem framework's csem.DataBinding (an outside library that no registry serves):
// only the members the project calls.
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace csem.DataBinding
{
    /// <summary>Base of the bindable classes: raises PropertyChanged when a property changes.</summary>
    public class NotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected NotifyPropertyChanged() { }

        /// <summary>Takes the object that is named as sender of the events; null means this object.</summary>
        protected NotifyPropertyChanged(object sender) { _sender = sender; }

        private readonly object _sender;

        /// <summary>Stores the value and raises PropertyChanged when it differs from the old one.</summary>
        protected bool ChangeProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(_sender ?? this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
