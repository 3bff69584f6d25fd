/*
 * Finds devices on the local network by running a sequence of discovery methods and shows each
 * device found in a list. A repeating timer drives the sequence. Each tick calls discover(), which
 * sends the next method in the DISCO_ order. It runs DISCO_REPEAT_MAX passes and then stops.
 * Replies come back through the SSDP events and are marshalled onto the UI thread. A new address
 * is then queried over HTTP for its JSON, and its entry is added to items only after a serial is
 * parsed. A repeat sighting merges its discovery flags into the stored entry and increments
 * TimesFound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

using System.Timers;
using CydeRo.Discovery;

namespace GardeLor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Gap between discovery methods. Each timer tick sends the next method, so one full pass
        /// of eight methods takes about 8 × 2400 = 19200 ms.
        /// </summary>
        private const int TIMEOUT_MS = 2400;

        /// <summary>
        /// Number of full passes through the methods before discovery stops.
        /// </summary>
        public const int DISCO_REPEAT_MAX = 3;
        
        /// <summary>
        /// These values give the order discover() sends the methods in. They also mark where the
        /// alternative-port methods begin for isAltDiscovery.
        /// </summary>
        public const int DISCO_SSDP = 0;
        public const int DISCO_MCAST = 1;
        public const int DISCO_BROAD = 2;
        public const int DISCO_DNS_SEARCH = 3;
        public const int DISCO_DNS_NOSEARCH = 4;


        public const int DISCO_ALT_SSDP = 5;
        public const int DISCO_ALT_MCAST = 6;
        public const int DISCO_ALT_BROAD = 7;
        /// <summary>
        /// Equal to the first discoMethod value that falls through to the default case in
        /// discover().
        /// </summary>
        public const int DISCO_METHOD_COUNT = 8;

        private CydeRo.Discovery.SSDP ssdp = null;
        private Timer timeout;

        /// <summary>
        /// Holds only entries whose JSON gave a serial number, because requestCyreviaJson adds them
        /// after parsing.
        /// </summary>
        private ObservableCollection<CyreviaEntry> items = new ObservableCollection<CyreviaEntry>();

        private int discoMethod = DISCO_SSDP;
        private int discoRepeatCount = DISCO_REPEAT_MAX;

        /// <summary>
        /// True once at least one device has been added.
        /// </summary>
        public bool HasApbs
        {
            get
            {
                return (items != null) && (items.Count > 0);
            }
        }

        public MainWindow()
        {
            InitializeComponent();
            // The timer must exist before startDiscovery, which sets timeout.Enabled.
            startTimeout(TIMEOUT_MS);
            startDiscovery();
        }

        private void startTimeout(int timeoutMs = TIMEOUT_MS)
        {
            if (null == timeout)
            {
                timeout = new Timer();
            }
            else
            {
                timeout.Enabled = false;
            }

            timeout.Interval = timeoutMs;
            timeout.Elapsed += timeout_Elapsed;
            // A System.Timers.Timer keeps firing at every interval until Enabled is set false,
            // which happens in doneDiscovering.
            timeout.Enabled = true;
        }

        private void clearEntries()
        {
            Debug.WriteLine("Clearing entries...");
            items.Clear();
        }

        /// <summary>
        /// Resets the pass counter and method index and clears the list. It builds a fresh SSDP
        /// object with its handlers, then sends the first method at once. Turning the timer off and
        /// on again restarts its interval from now.
        /// </summary>
        private void startDiscovery()
        {
            discoRepeatCount = DISCO_REPEAT_MAX;
            timeout.Enabled = false;
            discoMethod = DISCO_SSDP;
            clearEntries();
            btnSearch.IsEnabled = false;
            // The list stays unbound until refreshListView rebinds it.
            listApbs.ItemsSource = null;
            progress.IsIndeterminate = true;
			progress.Visibility = Visibility.Visible;
			
            lblSearch.Content = "Searching for CydeRo Devices...";
            timeout.Enabled = true;

            ssdp = new CydeRo.Discovery.SSDP();
            ssdp.ReceivedNotifyEvent += ssdp_ReceivedNotifyEvent;
            ssdp.SSDPSocketErrorEvent += ssdp_SSDPSocketErrorEvent;

            discover();
        }

        /// <summary>
        /// Sends the method at discoMethod and advances it by one, so each timer tick moves one
        /// step. With a maximum of 3 passes: tick 8 reaches default and the count drops to 2, so
        /// SSDP is sent again in that same tick. Tick 16 drops the count to 1. Tick 24 drops it to
        /// 0 and discovery ends, about 24 × 2400 = 57600 ms after the start.
        /// </summary>
        private void discover()
        {
            switch (discoMethod++)
            {
                case DISCO_SSDP:
                    Debug.WriteLine("DiscoverHosts");
                    ssdp.DiscoverHosts(SSDP.DISCO_SSDP_PORT);
                    break;

                case DISCO_MCAST:
                    Debug.WriteLine("DiscoverHostsMulticastReceive");
                    ssdp.DiscoverHostsMulticastReceive(SSDP.DISCO_SSDP_PORT);
                    break;

                case DISCO_BROAD:
                    Debug.WriteLine("DiscoverBroadcast");
                    ssdp.DiscoverHostsBroadcast(SSDP.DISCO_BROAD_PORT);
                    break;

                case DISCO_DNS_SEARCH:
                    Debug.WriteLine("DiscoverHostsDns(true)");
                    ssdp.DiscoverHostsDns(true);
                    break;

                case DISCO_DNS_NOSEARCH:
                    Debug.WriteLine("DiscoverHostsDns(false)");
                    ssdp.DiscoverHostsDns(false);
                    break;

                case DISCO_ALT_SSDP:
                    Debug.WriteLine("DiscoverHostsAlt");
                    ssdp.DiscoverHosts(SSDP.DISCO_SSDP_PORT_ALT);
                    break;

                case DISCO_ALT_MCAST:
                    Debug.WriteLine("DiscoverHostsMulticastReceiveAlt");
                    ssdp.DiscoverHostsMulticastReceive(SSDP.DISCO_SSDP_PORT_ALT);
                    break;

                case DISCO_ALT_BROAD:
                    Debug.WriteLine("DiscoverBroadcastAlt");
                    ssdp.DiscoverHostsBroadcast(SSDP.DISCO_BROAD_PORT_ALT);
                    break;

                default:
                    // Restarting here sends the first method of the next pass in the same tick
                    // instead of waiting a full interval.
                    if (--discoRepeatCount > 0)
                    {
                        discoMethod = DISCO_SSDP;
                        discover();
                        break;
                    }
                    else
                    {
                        doneDiscovering();
                    }
                    break;
            }
        }

        /// <summary>
        /// The timer fires on a thread-pool thread, so discover() and the UI work it triggers are
        /// run on the dispatcher.
        /// </summary>
        private void timeout_Elapsed(object sender, ElapsedEventArgs e)
        {
            Dispatcher.Invoke(new Action(() => {
               discover();
            }));
        }

        private void ssdp_SSDPSocketErrorEvent(string error)
        {
            Debug.Write(error, "ERROR");
        }

        /// <summary>
        /// Raised for each reply. The reply is new if no stored entry equals the one built from its
        /// address.
        /// </summary>
        private void ssdp_ReceivedNotifyEvent(string IpAddress, int discoveryFlag, string message)
        {
            Dispatcher.Invoke(new Action(() => {
                // Because discoMethod was already advanced by discover(), a reply to the last
                // method sent (DISCO_ALT_MCAST) arrives with discoMethod at DISCO_ALT_BROAD and
                // counts as alternative. A reply to DISCO_DNS_NOSEARCH arrives with discoMethod at
                // DISCO_ALT_SSDP and does not.
                bool isAltDiscovery =  (discoMethod > DISCO_ALT_SSDP);

                CyreviaEntry entry = new CyreviaEntry() { IPAddress = IpAddress, AlternativeDisco = isAltDiscovery, DiscoveryFlags = discoveryFlag };

                // Contains and Array.IndexOf rely on CyreviaEntry equality. A repeat reply from a
                // known board must match the stored entry, or it is fetched and added again.
                if (!items.Contains(entry))
                {
                    requestCyreviaJson(entry);
                }
                else
                {
                    CyreviaEntry[] mItems = items.ToArray();
                    int mPos = Array.IndexOf(mItems, entry);

                    if ((-1 != mPos) && (null!=mItems[mPos]))
                    {
                        // True when the reply carries a flag bit the entry lacks. For example,
                        // stored 1 and new 2 gives 1 & 2 = 0, not 2, so the flags become 3 and the
                        // list is redrawn. A new flag of 1 gives 1 & 1 = 1, so nothing changes. A
                        // flag of 0 never changes anything.
                        if(discoveryFlag != (mItems[mPos].DiscoveryFlags & discoveryFlag))
                        {
                            int oldFlags = mItems[mPos].DiscoveryFlags;
                            Debug.WriteLine(String.Format("Current Flags are: {0}", oldFlags), "DISCO_FLAGS");
                            mItems[mPos].DiscoveryFlags = (discoveryFlag | oldFlags);

                            Dispatcher.Invoke(new Action(() => {
                                refreshListView();
                            })); // Dispatcher.Invoke(new Action(()
                        }
                        // Counted for every repeat reply, whether or not the flags changed.
                        mItems[mPos].TimesFound++;
                    }
                }
            }));
        }

        /// <summary>
        /// Stops the timer and drops the SSDP reference, so any later tick or sweep needs
        /// startDiscovery.
        /// </summary>
        private void doneDiscovering()
        {
            ssdp = null;
            btnSearch.IsEnabled = true;
            progress.IsIndeterminate = false;
			progress.Visibility = Visibility.Hidden;
			timeout.Enabled = false;
			refreshListView();

			// With no devices, the label keeps the zero-count text that refreshListView just set.
			if (items.Count > 0)
			{
				lblSearch.Content = string.Format("{0} CydeRo Device(s) Discovered - Done", items.Count);
			}
		}

        /// <summary>
        /// Rebinds the list and updates the count label. An empty collection only changes the
        /// label.
        /// </summary>
        private void refreshListView()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                if (items.Count > 0)
                {
                    int i = 0;
                    foreach (var item in items)
                    {
                        Debug.WriteLine(string.Format("{1} - Items: {0}", item, ++i));
                    }
                    lblSearch.Content = string.Format("{0} CydeRo Device(s) Discovered", items.Count);
                    // Clearing ItemsSource first makes the ListView rebuild its rows, so changed
                    // fields on existing entries are drawn again.
                    listApbs.ItemsSource = null;
                    listApbs.ItemsSource = items;
                }
                else
                {
                    lblSearch.Content = string.Format("0 CydeRo Devices Discovered");
                }
            }));
        }

        /// <summary>
        /// The method is started from the UI thread, so code after each await resumes there and
        /// items can be changed directly. If the response or parse is null, or the map is empty,
        /// nothing is added. A later reply from the same address will try again, since it is still
        /// absent from items.
        /// </summary>
        private async void requestCyreviaJson(CyreviaEntry entry, string requestUri = HTTP.REQUEST_URI)
        {
            string ip_address = entry.IPAddress;
            // The request is awaited, so the window stays live for the up to 4000 ms it may take
            // per new board. The requestUri parameter is not passed here; the path is fixed.
            Task<string> response = HTTP.requestCyreviaJson(ip_address, HTTP.REQUEST_URI, HTTP.REQUEST_TIMEOUT_MS);
            // The catches log every failure and go no further. The AggregateException catch has to
            // stand before the general one.
            try
            {
                if (null != await response)
                {
                    // The task has already completed at this point, so Result does not block.
                    string json = response.Result;
                    Task<Dictionary<string, int>> parsed = JSON.getCyreviaJson(json);
                    if (null != await parsed)
                    {
                        Dictionary<string, int> map = parsed.Result;

                        if (null != map && (map.Count > 0))
                        {
                            // Only the first key and value of the parsed map are used, as serial
                            // and base channel.
                            string serial = map.Keys.First();
                            int baseChan = map.Values.First();
                            Debug.WriteLine(String.Format("Found serial {0} for host {1}", serial, ip_address));
                            entry.SerialNumber = serial;
                            entry.BaseChannel = baseChan;
                            if (items.Contains(entry))
                            {
                                // Seen again while this request ran, and already added by that
                                // sighting's request: this one counts as a repeat.
                                ssdp_ReceivedNotifyEvent(ip_address, entry.DiscoveryFlags, null);
                                return;
                            }
                            Debug.WriteLine(String.Format("Adding entry: {0}", entry));
                            items.Add(entry);
                            Dispatcher.Invoke(new Action(() => {
                                refreshListView();
                            }));
                        }
                    }
                }
            }
            catch(AggregateException ae)
            {
                System.Diagnostics.Debug.WriteLine(ae.Message, "ERROR");
            }
            catch(Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex.Message, "ERROR");
            }
        }

        private void openInBrowser(string ipAddress)
        {
            if (null != ipAddress)
            {
                string url = string.Format("http://{0}/", ipAddress);
                // The whole http URL built from the address is passed to Process.Start.
                System.Diagnostics.Process.Start(url);
            }
        }

        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            if (null != button)
            {
                // The button's Tag is read as the device address string. A null tag opens nothing.
                string tag = (string)button.Tag;
                if (null != tag)
                {
                    openInBrowser(tag);
                }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Shuts down the whole application, not just this window.
            Application.Current.Shutdown();
        }

        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            // Restarts a full discovery, which also clears the current list.
            startDiscovery();
        }

        private void listApbs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                if (null != e.AddedItems[0])
                {
                    CyreviaEntry entry = (CyreviaEntry)e.AddedItems[0];
                    // Selecting an entry copies its serial number to the clipboard. Entries are
                    // only added after a serial is set.
                    Clipboard.SetText(entry.SerialNumber);
                }
            }
        }
    }
}
