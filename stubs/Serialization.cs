// Stand-in for the installer host: its data rules and their XML serialization.
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.Permission
{
    public class DataRule
    {
        public string Id { get; set; }

        public string DataRuleTable { get; set; }

        public string CustomFilterSetting { get; set; }

        public string PrimaryKey => "FITEMID";
    }
}

namespace Kingdee.BOS.Serialization
{
    public abstract class DcxmlBinder
    {
        public bool OnlyDbProperty { get; set; }

        public CultureInfo Culture { get; set; }

        /// <summary>(own)</summary>
        public abstract string Write(object obj);

        /// <summary>(own)</summary>
        public abstract object Read(string xml);
    }

    /// <summary>
    /// A DynamicObject as an element named after the form, with a child a property.
    /// </summary>
    public class DynamicObjectDcxmlBinder : DcxmlBinder
    {
        private readonly BusinessInfo businessInfo;

        public DynamicObjectDcxmlBinder(BusinessInfo businessInfo)
        {
            this.businessInfo = businessInfo;
        }

        public override string Write(object obj)
        {
            var dynamicObject = (DynamicObject)obj;
            return new XElement(businessInfo.GetForm().Id,
                dynamicObject.Names.Select(name => new XElement(name, System.Convert.ToString(dynamicObject[name], Culture)))).ToString(SaveOptions.DisableFormatting);
        }

        public override object Read(string xml)
        {
            var obj = new DynamicObject();
            foreach (var element in XElement.Parse(xml).Elements())
            {
                obj[element.Name.LocalName] = element.Value;
            }
            return obj;
        }
    }

    /// <summary>
    /// A DataRule as the root DataRule, with a child a property.
    /// </summary>
    public class DataRuleDcxmlBinder : DcxmlBinder
    {
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(DataRule));

        public override string Write(object obj)
        {
            var writer = new StringWriter();
            using (var xmlWriter = XmlWriter.Create(writer, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                serializer.Serialize(xmlWriter, obj, new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty }));
            }
            return writer.ToString();
        }

        public override object Read(string xml)
        {
            return serializer.Deserialize(new StringReader(xml));
        }
    }

    public class DcxmlSerializer
    {
        private readonly DcxmlBinder binder;

        public DcxmlSerializer(DcxmlBinder binder)
        {
            this.binder = binder;
        }

        public string SerializeToString(object obj)
        {
            return binder.Write(obj);
        }

        public object DeserializeFromString(string xml)
        {
            return binder.Read(xml);
        }
    }
}
