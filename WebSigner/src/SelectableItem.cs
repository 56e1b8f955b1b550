using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WebSigner
{
    /// <summary>
    /// A row of a list that the user picks from; the row templates bind their colours to Selected.
    /// </summary>
    public abstract class SelectableItem : INotifyPropertyChanged
    {
        private bool _selected;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool Selected
        {
            get => _selected;
            set
            {
                if (_selected != value)
                {
                    _selected = value;
                    OnPropertyChanged();
                }
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
