using System.ComponentModel;

namespace WebSigner
{
    /// <summary>
    /// A certificate offered by a store, shown as one row of the certificate list.
    /// </summary>
    public class CertificateInfo : INotifyPropertyChanged
    {
        private bool _selected;

        public event PropertyChangedEventHandler PropertyChanged;

        public KeyPoint.Data.Certificate Certificate { get; set; }
        public string CertificateDescription { get; set; }
        public string DeviceName { get; set; }
        public string Issuer { get; set; }
        public string ValidTo { get; set; }
        public bool IsValid { get; set; }

        /// <summary>
        /// Set by the list dialog when the row is picked; the row template binds its colours to it.
        /// </summary>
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
