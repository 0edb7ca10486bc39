using System;
using System.ComponentModel;
using System.Xml.Linq;

namespace Privobex.Serialization
{
    /// <summary>
    /// Reads objects that were persisted as XML: the root element's Type attribute names the
    /// type, and each child element sets the property of its name, e.g.
    /// &lt;Object Type="Ns.Type, Assembly"&gt;&lt;Enabled&gt;true&lt;/Enabled&gt;&lt;/Object&gt;.
    /// </summary>
    public static class Persistence
    {
        public static object DeserializeFromPersistedObjectXml(string xml)
        {
            if (string.IsNullOrEmpty(xml))
                throw new ArgumentNullException(nameof(xml));

            var root = XElement.Parse(xml);
            var typeName = (string)root.Attribute("Type") ?? throw new FormatException("The persisted object has no Type attribute.");
            var type = Type.GetType(typeName, true);
            var instance = Activator.CreateInstance(type);
            foreach (var element in root.Elements())
            {
                var property = type.GetProperty(element.Name.LocalName) ?? throw new FormatException("Type " + type.FullName + " has no property " + element.Name.LocalName + ".");
                property.SetValue(instance, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(element.Value));
            }

            return instance;
        }
    }
}
