// Stand-in for the maker's Cyrofen.Utilities library: only the members this project calls.
using System;
using System.ComponentModel;
using System.Threading;

namespace Cyrofen.Utilities
{
    // Base class of providers, items, view models and searches: change notification plus a
    // Dispose that runs OnDispose exactly once.
    public abstract class PropertyChangeNotifier : INotifyPropertyChanged, IDisposable
    {
        private int m_Disposed;

        public event PropertyChangedEventHandler PropertyChanged;

        // Display text of the object; view models keep their current title here.
        public string DisplayName { get; set; }

        // Raises PropertyChanged on the calling thread.
        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Dispose()
        {
            // Only the first call reaches OnDispose, even when Dispose races on two threads.
            if (Interlocked.Exchange(ref m_Disposed, 1) != 0)
                return;
            OnDispose();
            GC.SuppressFinalize(this);
        }

        // Derived classes release their resources here and call the base.
        protected virtual void OnDispose()
        {
        }
    }
}
