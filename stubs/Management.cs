// Stand-in for WMI's System.Management event watcher, which is Windows' (Mono's throws
// NotImplementedException from Start). Whatever the query says, it watches the stand-in recorders
// under IMAPI2_DRIVES and reports each recorder whose disc was inserted, removed or rewritten.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using IMAPI2.Interop;

namespace System.Management
{
    public class ManagementOperationObserver
    {
    }

    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options)
        {
        }
    }

    public class WqlEventQuery
    {
        public string EventClassName { get; set; }
        public TimeSpan WithinInterval { get; set; }
        public string Condition { get; set; }
    }

    public class PropertyData
    {
        public object Value { get; set; }
    }

    public class ManagementBaseObject
    {
        public readonly Dictionary<string, PropertyData> Properties = new Dictionary<string, PropertyData>();
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher : IDisposable
    {
        private readonly WqlEventQuery m_Query;
        private volatile bool m_Stopped;
        private Dictionary<string, string> m_Last;

        public event EventArrivedEventHandler EventArrived;

        /// <summary>
        /// The scope is dropped here, whereas the real watcher connects to the WMI namespace that
        /// the scope names.
        /// </summary>
        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
        {
            m_Query = query;
        }

        public void Start()
        {
            m_Stopped = false;
            m_Last = Look();
            new Thread(Watch) { IsBackground = true, Name = "WMI" }.Start();
        }

        /// <summary>
        /// Ends the looking without waiting for a handler that is running.
        /// </summary>
        public void Stop()
        {
            m_Stopped = true;
        }

        public void Dispose()
        {
            Stop();
        }

        private void Watch()
        {
            while (!m_Stopped)
            {
                // Each pass sleeps for the query's interval before looking, whereas the real
                // watcher leaves that interval to WMI's own polling.
                Thread.Sleep(m_Query.WithinInterval);
                Dictionary<string, string> now = Look();
                foreach (string recorder in now.Keys.Where(r => !m_Last.ContainsKey(r) || m_Last[r] != now[r]))
                {
                    if (m_Stopped)
                    {
                        return;
                    }
                    var disk = new ManagementBaseObject();
                    // Only Name is set on the target instance, whereas WMI instance events carry
                    // every property of the instance.
                    disk.Properties["Name"] = new PropertyData { Value = recorder };
                    var change = new ManagementBaseObject();
                    change.Properties["TargetInstance"] = new PropertyData { Value = disk };
                    var handler = EventArrived;
                    if (handler != null)
                    {
                        handler(this, new EventArrivedEventArgs { NewEvent = change });
                    }
                }
                m_Last = now;
            }
        }

        /// <summary>
        /// Each recorder's disc as it is now: the name, length and time of its file, empty with no disc.
        /// </summary>
        private static Dictionary<string, string> Look()
        {
            string drives = Disc.Drives;
            if (drives == null || !Directory.Exists(drives))
            {
                return new Dictionary<string, string>();
            }
            return Directory.GetDirectories(drives).ToDictionary(Path.GetFileName,
                folder => string.Join("|", new DirectoryInfo(folder).GetFiles()
                    .Select(f => f.Name + " " + f.Length + " " + f.LastWriteTimeUtc.Ticks)));
        }
    }
}
