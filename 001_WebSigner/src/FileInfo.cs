using System.ComponentModel;

namespace WebSigner
{
    /// <summary>
    /// A PKCS#12 file of the personal folder, shown as one row of the file list. Declared in
    /// namespace WebSigner so that it wins over System.IO.FileInfo in the screens.
    /// </summary>
    public class FileInfo : INotifyPropertyChanged
    {
        private bool _selected;

        public event PropertyChangedEventHandler PropertyChanged;

        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string IconSourceName { get; set; }

        public bool Selected
        {
            get => _selected;
            set
            {
                if (_selected != value)
                {
                    _selected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
                }
            }
        }
    }
}
