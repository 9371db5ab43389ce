// Stand-in for WMI (System.Management), which has no provider on Linux: only the members
// SharedSerialHost's HostComputer calls. There is no WMI here, so every class and query finds no instances.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public enum ImpersonationLevel
    {
        Impersonate = 3
    }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path)
        {
        }

        public ConnectionOptions Options { get; } = new ConnectionOptions();
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
        }
    }

    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public object this[string propertyName] => _properties.TryGetValue(propertyName, out var value) ? value : null;

        public void Dispose()
        {
            _properties.Clear();
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects = new List<ManagementObject>();

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();
    }

    public class ManagementClass
    {
        public ManagementClass(string path)
        {
        }

        public ManagementObjectCollection GetInstances() => new ManagementObjectCollection();
    }

    public class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
        }

        public ManagementObjectCollection Get() => new ManagementObjectCollection();
    }
}
