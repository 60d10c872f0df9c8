// Stand-in for the maker's Cyrofen.Utilities library: only the members this project calls.
using System;
using System.ComponentModel;
using System.Net.NetworkInformation;

namespace Cyrofen.Utilities
{
    // Process-wide watcher of the network state. IsInternetConnected is read live from the
    // network interfaces; PropertyChanged("IsInternetConnected") is raised, on a thread-pool
    // thread, whenever the system reports that availability changed.
    public sealed class InternetMonitor : INotifyPropertyChanged
    {
        private static readonly InternetMonitor s_Instance = new InternetMonitor();

        public event PropertyChangedEventHandler PropertyChanged;

        private InternetMonitor()
        {
            // Some runtimes (Mono on some platforms) cannot watch the network and throw here;
            // the state is then still read live, only the change event never comes.
            try
            {
                NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            }
            catch (Exception ex)
            {
                Logger.Log("InternetMonitor - cannot watch network changes: " + ex.Message);
            }
        }

        public static InternetMonitor GetInstance()
        {
            return s_Instance;
        }

        // True while a network interface other than loopback or tunnel is up.
        public bool IsInternetConnected
        {
            get
            {
                try
                {
                    return NetworkInterface.GetIsNetworkAvailable();
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs("IsInternetConnected"));
        }
    }
}
