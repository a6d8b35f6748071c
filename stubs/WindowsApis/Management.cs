// Stands in for Windows: System.Management's WMI classes, as far as the program calls them. Only
// the registry provider StdRegProv is served, with EnumKey and GetStringValue on HKEY_USERS,
// answered from the data file (StubData). The data holds no logon sessions, so a
// Win32_LoggedOnUser query finds none and the program falls back to HKEY_USERS.
using System;
using System.Collections.Generic;
using WindowsHostStandIn;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return values.TryGetValue(propertyName, out object value) ? value : null; }
            set { values[propertyName] = value; }
        }

        public PropertyDataCollection Properties => new PropertyDataCollection(this);
    }

    public class PropertyDataCollection
    {
        private readonly ManagementBaseObject owner;

        internal PropertyDataCollection(ManagementBaseObject owner) { this.owner = owner; }

        public PropertyData this[string propertyName] => new PropertyData(owner[propertyName]);
    }

    public class PropertyData
    {
        internal PropertyData(object value) { Value = value; }

        public object Value { get; }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString) { }

        public ManagementObjectCollection Get() => new ManagementObjectCollection();

        public void Dispose() { }
    }

    public class ManagementScope
    {
        public ManagementScope(string path) { Path = path; }

        public string Path { get; }
    }

    public class ManagementPath
    {
        public ManagementPath(string path) { ClassName = path; }

        public string ClassName { get; }
    }

    public class ManagementClass : IDisposable
    {
        private const uint HKEY_USERS = 0x80000003;
        private readonly string className;
        // Read once, on the first call, for the life of this class object.
        private readonly Lazy<StubData> stubData = new Lazy<StubData>(StubData.Load);

        public ManagementClass(ManagementScope scope, ManagementPath path, object options)
        {
            className = path.ClassName;
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            if (className != "StdRegProv" || (methodName != "EnumKey" && methodName != "GetStringValue"))
                throw new NotSupportedException(className + "." + methodName);
            return new ManagementBaseObject();
        }

        /// <summary>
        /// Returns ReturnValue 0 with sNames or sValue when the key or value is found, and 2 (not
        /// found) with a null sNames or sValue otherwise, as StdRegProv does.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            GetMethodParameters(methodName);
            var result = new ManagementBaseObject();
            if (Convert.ToUInt32(inParameters["hDefKey"]) != HKEY_USERS)
            {
                result["ReturnValue"] = 2u;
                return result;
            }
            StubData data = stubData.Value;
            string keyPath = (string)inParameters["sSubKeyName"];
            object answer = methodName == "EnumKey"
                ? data.ChildKeys(keyPath)
                : data.StringValue(keyPath, (string)inParameters["sValueName"]);
            result[methodName == "EnumKey" ? "sNames" : "sValue"] = answer;
            result["ReturnValue"] = answer == null ? 2u : 0u;
            return result;
        }

        public void Dispose() { }
    }
}
