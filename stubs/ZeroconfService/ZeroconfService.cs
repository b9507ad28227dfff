// Stand-in for the Bonjour wrapper library (ZeroconfService) and the Bonjour service under it.
// No multicast: a service is announced by a file in <temp dir>/zeroconf/<type without its
// trailing dot>/, named by the service's name and holding one line "HOST PORT".
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;

namespace ZeroconfService
{
    public class DNSServiceException : Exception
    {
        public DNSServiceException(string message) : base(message) { }
    }

    public class NetService
    {
        public delegate void ServiceResolved(NetService service);
        public delegate void ServiceNotResolved(NetService service, DNSServiceException exception);
        public event ServiceResolved DidResolveService;
        public event ServiceNotResolved DidNotResolveService;

        readonly string file;
        readonly ISynchronizeInvoke invoker;
        volatile bool stopped;

        internal NetService(string file, ISynchronizeInvoke invoker) {
            this.file = file;
            this.invoker = invoker;
            Name = Path.GetFileName(file);
        }

        public string Name { get; private set; }
        public string HostName { get; private set; }
        public int Port { get; private set; }

        /// <summary>Reads the service's file in the background, retrying until the timeout.</summary>
        public void ResolveWithTimeout(int seconds) {
            stopped = false;
            DateTime end = DateTime.Now.AddSeconds(seconds);
            ThreadPool.QueueUserWorkItem(delegate {
                while (!stopped) {
                    try {
                        string[] parts = File.ReadAllText(file).Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                        Port = int.Parse(parts[1]);
                        HostName = parts[0];
                        Raise(invoker, DidResolveService, this);
                        return;
                    } catch (Exception e) {
                        if (DateTime.Now > end) {
                            Raise(invoker, DidNotResolveService, this, new DNSServiceException(e.Message));
                            return;
                        }
                    }
                    Thread.Sleep(100);
                }
            });
        }

        public void Stop() {
            stopped = true;
        }

        /// <summary>
        /// Raises an event through the invoker (the form's thread) where there is one. False when
        /// the invoker can't take it yet, as a form before its handle is made.
        /// </summary>
        internal static bool Raise(ISynchronizeInvoke invoker, Delegate handler, params object[] args) {
            if (handler == null) return true;
            if (invoker == null) {
                handler.DynamicInvoke(args);
                return true;
            }
            try {
                invoker.BeginInvoke(handler, args);
                return true;
            } catch (InvalidOperationException) {
                return false;
            }
        }
    }

    public class NetServiceBrowser
    {
        public delegate void ServiceFound(NetServiceBrowser browser, NetService service, bool moreComing);
        public delegate void ServiceRemoved(NetServiceBrowser browser, NetService service, bool moreComing);
        public event ServiceFound DidFindService;
        public event ServiceRemoved DidRemoveService;

        readonly Dictionary<string, NetService> found = new Dictionary<string, NetService>();
        string folder;
        Timer timer;

        public ISynchronizeInvoke InvokeableObject { get; set; }

        /// <summary>Watches the type's registry folder until Stop. An empty domain is the default one.</summary>
        public void SearchForService(string type, string domain) {
            folder = Path.Combine(Path.GetTempPath(), "zeroconf", type.TrimEnd('.'));
            timer = new Timer(Poll, null, 0, 500);
        }

        public void Stop() {
            if (timer != null) timer.Dispose();
            timer = null;
        }

        void Poll(object state) {
            lock (found) {
                string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
                foreach (string file in files.Where(f => !found.ContainsKey(f))) {
                    NetService service = new NetService(file, InvokeableObject);
                    // Left unfound when the form can't take the event yet: the next tick tries again.
                    if (NetService.Raise(InvokeableObject, DidFindService, this, service, false)) found[file] = service;
                }
                foreach (string file in found.Keys.Except(files).ToList()) {
                    if (NetService.Raise(InvokeableObject, DidRemoveService, this, found[file], false)) found.Remove(file);
                }
            }
        }
    }
}
