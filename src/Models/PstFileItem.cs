/*
 * Holds one row of a bindable PST file list. The name, path and size text are fixed when the item
 * is created. IsSelected and Remark raise PropertyChanged so the view refreshes when either one
 * changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace IxsaTra.Models
{
    /// <summary>
    /// One PST file in the Add Files list; selection and remark are bound to the list.
    /// </summary>
    public sealed class PstFileItem : INotifyPropertyChanged
    {
        private bool _isSelected;
        private string _remark = string.Empty;

        public string FileName { get; init; } = string.Empty;
        public string FilePath { get; init; } = string.Empty;
        public string Size { get; init; } = string.Empty;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Assigning the value the property already holds raises no event, which spares
                // bindings a needless refresh.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged();
                }
            }
        }

        public string Remark
        {
            get => _remark;
            set
            {
                if (_remark != value)
                {
                    _remark = value;
                    OnPropertyChanged();
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so each setter raises the event
        /// for itself without a string literal.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
