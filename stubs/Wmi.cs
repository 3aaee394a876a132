// Stand-in for WMI (System.Management), which Mono does not have: the Win32_ComputerSystem object of
// this machine, whose Manufacturer and Model come from the air file's <computer> element. Without
// that element, or for any other object, the query fails as WMI does for an object it lacks.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Native;

namespace System.Management
{
    public class PropertyData
    {
        public object Value;
    }

    public class ManagementObject
    {
        public Dictionary<string, PropertyData> Properties = new Dictionary<string, PropertyData>();

        public ManagementObject(string path)
        {
            Air.Refresh();
            XElement computer = Air.Computer;
            if (computer == null || path != "Win32_ComputerSystem.Name=\"" + Environment.MachineName + "\"")
                throw new ArgumentException("Not found: " + path);
            Properties["Manufacturer"] = new PropertyData { Value = (string)computer.Attribute("manufacturer") };
            Properties["Model"] = new PropertyData { Value = (string)computer.Attribute("model") };
        }
    }
}
