// Stand-in for System.Management (WMI), which is Windows only: just the members that SCM and CloseSCM call.
// Events are lines appended to the text file that the environment variable WMI_EVENTS names, one an event:
// "PELRAVEL_Event PELRAVELEvt=111". Win32_OperatingSystem's Reboot only prints that it was asked for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        /// <summary>
        /// This stub ignores the path and connects to nothing, unlike WMI, which opens the
        /// namespace it names.
        /// </summary>
        public ManagementScope(string path) { }

        public ConnectionOptions Options { get; } = new ConnectionOptions();

        public bool IsConnected { get; private set; }

        internal static string EventFile
        {
            get
            {
                string file = Environment.GetEnvironmentVariable("WMI_EVENTS");
                if (String.IsNullOrEmpty(file))
                {
                    throw new ManagementException("WMI_EVENTS names no event file");
                }
                return file;
            }
        }

        public void Connect()
        {
            // This stub only checks WMI_EVENTS, throwing ManagementException when it is empty; the
            // real Connect connects to WMI.
            IsConnected = EventFile != null;
        }
    }

    public class WqlEventQuery
    {
        public WqlEventQuery(string queryString)
        {
            string[] words = queryString.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // This stub keeps only the word after FROM and ignores any WHERE clause, unlike WMI,
            // which filters on it.
            EventClassName = words[Array.FindIndex(words, w => w.Equals("FROM", StringComparison.OrdinalIgnoreCase)) + 1];
        }

        internal string EventClassName { get; }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        public object this[string propertyName] => Properties[propertyName];
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent) { NewEvent = newEvent; }

        public ManagementBaseObject NewEvent { get; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        private readonly WqlEventQuery query;
        private Thread reader;
        private volatile bool stopped;

        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query) { this.query = query; }

        public event EventArrivedEventHandler EventArrived;

        // Follows the lines appended to the event file after Start, on a thread of its own as WMI does.
        public void Start()
        {
            var stream = new FileStream(ManagementScope.EventFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            stream.Seek(0, SeekOrigin.End);
            stopped = false;
            reader = new Thread(() => Follow(new StreamReader(stream))) { IsBackground = true };
            reader.Start();
        }

        public void Stop()
        {
            stopped = true;
            if (reader != null)
            {
                reader.Join();
            }
        }

        private void Follow(StreamReader lines)
        {
            using (lines)
            {
                string pending = "";
                while (!stopped)
                {
                    string read = lines.ReadToEnd();
                    if (read.Length == 0)
                    {
                        Thread.Sleep(50);
                        continue;
                    }
                    string[] complete = (pending + read).Split('\n');
                    pending = complete[complete.Length - 1];
                    for (int i = 0; i < complete.Length - 1 && !stopped; i++)
                    {
                        Raise(complete[i].Trim());
                    }
                }
            }
        }

        private void Raise(string line)
        {
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0] != query.EventClassName)
            {
                return;
            }
            var newEvent = new ManagementBaseObject();
            for (int i = 1; i < words.Length; i++)
            {
                string[] property = words[i].Split(new[] { '=' }, 2);
                newEvent.Properties[property[0]] = property.Length > 1 ? property[1] : null;
            }
            EventArrived?.Invoke(this, new EventArrivedEventArgs(newEvent));
        }
    }

    public class InvokeMethodOptions { }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly string className;

        internal ManagementObject(string className) { this.className = className; }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            // Unlike WMI, which runs the method (Reboot restarts the machine), this stub only
            // prints and returns an empty object.
            Console.WriteLine("{0}.{1} was asked for; this stand-in does not carry it out.", className, methodName);
            return new ManagementBaseObject();
        }
    }

    public class ManagementObjectCollection : List<ManagementObject> { }

    public class ManagementClass : IDisposable
    {
        private readonly string className;

        public ManagementClass(string path) { className = path; }

        public ManagementScope Scope { get; } = new ManagementScope(@"\\.\root\cimv2");

        // Win32_OperatingSystem has one instance: this machine.
        public ManagementObjectCollection GetInstances()
        {
            // This stub returns one object for any class name, unlike WMI, which lists the class's
            // real instances.
            return new ManagementObjectCollection { new ManagementObject(className) };
        }

        public void Dispose() { }
    }
}
