// Stand-in for the Rssdp library (not served by any package registry here): a UPnP device
// description, parsed from its XML document.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Rssdp
{
    /// <summary>
    /// The root device of a description. Each element of the device that the UPnP device schema
    /// does not define is kept in CustomProperties.
    /// </summary>
    public sealed class SsdpDevice
    {
        private static readonly HashSet<string> SchemaElements = new HashSet<string> {
            "deviceType", "friendlyName", "manufacturer", "manufacturerURL", "modelDescription", "modelName",
            "modelNumber", "modelURL", "serialNumber", "UDN", "UPC", "iconList", "serviceList", "deviceList", "presentationURL"
        };

        public SsdpDevice(string descriptionXml)
        {
            XElement root = XDocument.Parse(descriptionXml).Root;
            XElement device = root.Element(root.Name.Namespace + "device");
            Func<string, string> value = name => (string)device.Element(root.Name.Namespace + name);

            string udn = value("UDN") ?? "";
            Uuid = udn.StartsWith("uuid:", StringComparison.OrdinalIgnoreCase) ? udn.Substring(5) : udn;
            FriendlyName = value("friendlyName");
            string presentationUrl = value("presentationURL");
            PresentationUrl = string.IsNullOrWhiteSpace(presentationUrl) ? null : new Uri(presentationUrl);
            CustomProperties = device.Elements()
                .Where(e => !SchemaElements.Contains(e.Name.LocalName))
                .Select(e => new SsdpDeviceProperty(e.Name.LocalName, e.Value))
                .ToList();
        }

        public string Uuid { get; }

        public string FriendlyName { get; }

        public Uri PresentationUrl { get; }

        public IList<SsdpDeviceProperty> CustomProperties { get; }
    }

    public sealed class SsdpDeviceProperty
    {
        public SsdpDeviceProperty(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }
}
