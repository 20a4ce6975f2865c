// Stand-in de System.Management (WMI, service Windows que Mono n'implémente pas) :
// répond à "select * from CLASSE" avec les instances de CLASSE décrites dans Wmi.xml, dépôt WMI de remplacement
// lu dans le dossier courant. Seuls les membres qu'appelle GetConfPC.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string className;

        public ManagementObjectSearcher(string queryString)
        {
            // Only the text after the last space is kept as the class name, so a WHERE clause or
            // property list is ignored, unlike System.Management, which runs the whole WQL query.
            className = queryString.Substring(queryString.LastIndexOf(' ') + 1);
        }

        public ManagementObjectCollection Get()
        {
            XmlDocument repository = new XmlDocument();
            repository.Load("Wmi.xml");
            XmlNode wmiClass = repository.SelectSingleNode("/repository/class[@name='" + className + "']");
            if (wmiClass == null)
            {
                // An unknown class throws ArgumentException here, whereas System.Management throws
                // ManagementException.
                throw new ArgumentException("Invalid class " + className);
            }
            return new ManagementObjectCollection(wmiClass.SelectNodes("instance").Cast<XmlNode>().Select(i => new ManagementObject(i)).ToList());
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count
        {
            get { return objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        internal ManagementObject(XmlNode instance)
        {
            Properties = instance.SelectNodes("property").Cast<XmlElement>().Select(p => new PropertyData(p)).ToList();
        }

        public IReadOnlyCollection<PropertyData> Properties { get; private set; }
    }

    public class PropertyData
    {
        internal PropertyData(XmlElement property)
        {
            Name = property.GetAttribute("name");
            IEnumerable<string> values = property.SelectNodes("value").Cast<XmlNode>().Select(v => v.InnerText);
            switch (property.GetAttribute("type"))
            {
                case "String[]":
                    Value = values.ToArray();
                    break;
                case "UInt16[]":
                    Value = values.Select(ushort.Parse).ToArray();
                    break;
                default:
                    Value = property.InnerText == "" ? null : property.InnerText;
                    break;
            }
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }
}
