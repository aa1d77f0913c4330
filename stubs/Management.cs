// Stand-in for WMI's device watchers in System.Management, which Mono does not implement: a watcher
// polls the stand-in USB bus of USB.Instrumento every WithinInterval, on a thread of its own, and
// raises EventArrived when an instrument's .hid file appeared (__InstanceCreationEvent) or went
// (__InstanceDeletionEvent) since the last poll.
using System.Collections.Generic;
using System.Threading;

namespace System.Management
{
    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path)
        {
            Options = new ConnectionOptions();
        }

        public ConnectionOptions Options { get; set; }
    }

    public class WqlEventQuery
    {
        public string EventClassName { get; set; }
        public TimeSpan WithinInterval { get; set; }
        public string Condition { get; set; }
    }

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        private readonly WqlEventQuery query;
        private volatile bool ativo;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
        {
            this.query = query;
        }

        public void Start()
        {
            ativo = true;
            var anteriores = new HashSet<string>(USB.Instrumento.Dispositivos());
            // Not the thread pool: the handlers wait on this thread for the instrument's replies.
            var thread = new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(query.WithinInterval);
                    if (!ativo) return;
                    var atuais = new HashSet<string>(USB.Instrumento.Dispositivos());
                    bool mudou = query.EventClassName == "__InstanceCreationEvent" ? !atuais.IsSubsetOf(anteriores) : !anteriores.IsSubsetOf(atuais);
                    anteriores = atuais;
                    if (mudou && EventArrived != null) EventArrived(this, new EventArrivedEventArgs());
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Ends the polling; it may be called from an EventArrived handler.
        /// </summary>
        public void Stop()
        {
            ativo = false;
        }
    }
}
