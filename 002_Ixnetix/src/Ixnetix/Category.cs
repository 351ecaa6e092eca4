/*
 * Keeps a named group of files and raises change notifications for a computed Header label
 * whenever the name, the collection, or the collection's contents change.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Ixnetix
{
    public class Category : INotifyPropertyChanged
    {
        string name;
        /// <summary>
        /// Only "Header" is raised here, not "Name", so bindings to Name itself are not refreshed.
        /// </summary>
        public string Name { get => name; set { name = value; OnPropertyChanged("Header"); } }
        public ObservableCollection<File> files;
        public ObservableCollection<File> Files
        {
            get => files;
            set
            {
                // The handler moves from the old collection to the new one, so only the current
                // collection updates Header; null is accepted.
                if (files != null) files.CollectionChanged -= Files_CollectionChanged;
                files = value;
                if (files != null) files.CollectionChanged += Files_CollectionChanged;
                OnPropertyChanged("Header");
            }
        }
        private void Files_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged("Header");
        }
        /// <summary>
        /// For example, Name "Docs" with 3 files gives "Docs (3 файлов)"; null Files counts as 0.
        /// </summary>
        public string Header { get => $"{Name} ({(Files?.Count ?? 0)} файлов)"; }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
