using System.ComponentModel;

namespace IxviVex.UI
{
    /// <summary>
    /// Raises PropertyChanged for the bindings; HasChanges is set by any change but its own.
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        bool _hasChanges;
        public bool HasChanges
        {
            get { return _hasChanges; }
            set { if (_hasChanges == value) { return; }; _hasChanges = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasChanges))); }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            HasChanges = true;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
