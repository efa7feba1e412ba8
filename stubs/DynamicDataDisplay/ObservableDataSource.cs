// Stand-in for DynamicDataDisplay's ObservableDataSource (the package is not served here): a
// collection of points that graphs watch.
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace Microsoft.Research.DynamicDataDisplay.DataSources
{
    public class ObservableDataSource<T>
    {
        public ObservableDataSource()
        {
            Collection = new ObservableCollection<T>();
        }

        public ObservableCollection<T> Collection { get; private set; }

        /// <summary>
        /// Adds the item on the dispatcher's thread, where the graphs watching the collection
        /// live.
        /// </summary>
        public void AppendAsync(Dispatcher dispatcher, T item)
        {
            dispatcher.BeginInvoke(new System.Action(() => Collection.Add(item)));
        }
    }
}
