/*
 * Represents one folder in a bindable tree. Each node holds immutable identity strings, an
 * observable Children collection and a Parent link, and it raises PropertyChanged when its counts,
 * check state or icon change. Setting IsChecked pushes the same value down through the child
 * nodes. An ItemCount change also notifies DisplayName, which shows the count only when FolderPath
 * is not blank. The ItemCount, IsChecked and IconPath setters catch exceptions and write them to
 * the shared CLogger instead of throwing.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace IxsaTra.Models
{
    public sealed class PstFolderNode : INotifyPropertyChanged
    {
        /// <summary>
        /// Nothing in this class assigns Parent, including adding a node to Children; callers must
        /// set it, and changing it raises no notification.
        /// </summary>
        private PstFolderNode _parent;
        private int _itemCount;
        private int _unreadCount;
        /// <summary>
        /// New nodes start checked, so a freshly built tree is fully checked.
        /// </summary>
        private bool _isChecked = true;
        /// <summary>
        /// Every node starts with the same default icon until IconPath is assigned.
        /// </summary>
        private string _iconPath = "/Assets/folder.png";

        public string Name { get; }

        public string FolderPath { get; }

        public string PstPath { get; }

        public string FolderType { get; }

        public ObservableCollection<PstFolderNode> Children { get; }

        public bool IsTemporaryPst { get; set; }

        public PstFolderNode Parent
        {
            get => _parent;
            set => _parent = value;
        }

        public int ItemCount
        {
            get => _itemCount;

            set
            {
                try
                {
                    // Assigning an equal value returns early, so bindings see no event for a no-op
                    // assignment.
                    if (_itemCount == value)
                        return;

                    _itemCount = value;

                    OnPropertyChanged(nameof(ItemCount));
                    // DisplayName is computed from ItemCount, so it has to be announced as well,
                    // or bound labels would keep showing the old count.
                    OnPropertyChanged(nameof(DisplayName));
                }
                catch (Exception ex)
                {
                   
                    loggers.CLogger.GetObject()
                        .WriteLog(ex.Message);
                }
            }
        }

        public int UnreadCount
        {
            get => _unreadCount;

            set
            {
                // Unlike its neighbours, this setter has no try block; OnPropertyChanged already
                // catches exceptions thrown by handlers.
                if (_unreadCount == value)
                    return;

                _unreadCount = value;

                OnPropertyChanged(nameof(UnreadCount));
            }
        }

        public bool IsChecked
        {
            get => _isChecked;

            set
            {
                try
                {
                    // Returning here when the value is unchanged also stops the cascade. If a
                    // child already holds the new value, its own children are left as they are, so
                    // a grandchild keeps a differing state.
                    if (_isChecked == value)
                        return;

                    _isChecked = value;

                    OnPropertyChanged(nameof(IsChecked));

                    // cascade to children
                    foreach (var child in Children)
                    {
                        // Each child's failure is logged on its own, so one failing child does not
                        // stop the remaining children from being updated.
                        try
                        {
                            // Assigning child.IsChecked runs this same setter on the child, so the
                            // value keeps spreading level by level through the subtree.
                            if (child != null)
                                child.IsChecked = value;
                        }
                        catch (Exception exChild)
                        {
                            loggers.CLogger.GetObject()
                                .WriteLog(exChild.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                  
                    loggers.CLogger.GetObject()
                        .WriteLog(ex.Message);
                }
            }
        }

        public string IconPath
        {
            get => _iconPath;

            set
            {
                try
                {
                    // Same early return as the other setters: an unchanged path raises no event.
                    if (_iconPath == value)
                        return;

                    _iconPath = value;

                    OnPropertyChanged(nameof(IconPath));
                }
                catch (Exception ex)
                {
                    loggers.CLogger.GetObject()
                        .WriteLog(ex.Message);
                }
            }
        }

        public string DisplayName
        {
            get
            {
                try
                {
                    // A blank FolderPath gives just Name. Otherwise, for example, Name "Inbox"
                    // with ItemCount 5 gives "Inbox (5)".
                    if (string.IsNullOrWhiteSpace(FolderPath))
                        return Name;

                    return $"{Name} ({ItemCount})";
                }
                catch (Exception ex)
                {
                    // The prefix marks this entry in the log; the getter still falls back to Name
                    // so the bound label is not empty.
                    loggers.CLogger.GetObject()
                        .WriteLog("DisplayName failed | " + ex.Message);

                    return Name;
                }
            }
        }

        /// <summary>
        /// Null arguments become empty strings, so these getters never return null; folderType is
        /// optional and defaults to empty.
        /// </summary>
        public PstFolderNode(
            string name,
            string folderPath,
            string pstPath,
            string folderType = "")
        {
            Name = name ?? string.Empty;
            FolderPath = folderPath ?? string.Empty;
            PstPath = pstPath ?? string.Empty;
            FolderType = folderType ?? string.Empty;

            // Children is created once here and is get-only, so bindings can rely on the same
            // collection instance for the node's lifetime.
            Children =
                new ObservableCollection<PstFolderNode>();
        }

        /// <summary>
        /// Raised by the setters above; nothing is raised for Parent, IsTemporaryPst or the
        /// constructor-set strings.
        /// </summary>
        public event PropertyChangedEventHandler
            PropertyChanged;

        /// <summary>
        /// propertyName would default to the caller's member name, but every call in this class
        /// passes nameof explicitly.
        /// </summary>
        private void OnPropertyChanged(
            [CallerMemberName] string propertyName = null)
        {
            try
            {
                // The null-conditional skips raising the event when nobody has subscribed;
                // exceptions from handlers are logged and not rethrown.
                PropertyChanged?.Invoke(
                    this,
                    new PropertyChangedEventArgs(
                        propertyName));
            }
            catch (Exception ex)
            {
                loggers.CLogger.GetObject()
                    .WriteLog(ex.Message);
            }
        }
    }
}
