// Stand-in for the installer host: form metadata, read from T_META_OBJECTTYPE.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.Metadata
{
    public class FormMetadata
    {
        public BusinessInfo BusinessInfo { get; set; }
    }

    public class BusinessInfo
    {
        private readonly Form form;
        private readonly List<Field> fields;

        public BusinessInfo(Form form, List<Field> fields)
        {
            this.form = form;
            this.fields = fields;
        }

        public Form GetForm()
        {
            return form;
        }

        public List<Field> GetFieldList()
        {
            return fields;
        }
    }

    public class Form
    {
        public string Id { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    public class Field
    {
    }

    public class GroupField : Field
    {
        public string TableName { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.Util
{
    public static class PropertyUtil
    {
        public static object GetPropertyValue(DynamicObject obj, string propertyName)
        {
            return obj[propertyName];
        }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class MetaDataServiceHelper
    {
        /// <summary>
        /// Null where T_META_OBJECTTYPE has no row for the form; its fields are the children of
        /// /FormMetadata/BusinessInfo/BusinessInfo/Elements in FKERNELXML.
        /// </summary>
        public static FormMetadata Load(Context ctx, string formId, bool isLoadDefault)
        {
            string kernelXml;
            using (var reader = DBUtils.ExecuteReader(ctx, "SELECT FKERNELXML FROM T_META_OBJECTTYPE WHERE FID = @FID",
                new SqlParam("@FID", KDDbType.String, formId)))
            {
                if (!reader.Read())
                {
                    return null;
                }
                kernelXml = DBReaderUtils.GetString(reader, "FKERNELXML");
            }
            var elements = XDocument.Parse(kernelXml).XPathSelectElement("/FormMetadata/BusinessInfo/BusinessInfo/Elements");
            var fields = elements == null ? new List<Field>() : elements.Elements()
                .Select(element => element.Name.LocalName == "GroupField" ? new GroupField { TableName = (string)element.Element("TableName") } : new Field())
                .ToList();
            return new FormMetadata { BusinessInfo = new BusinessInfo(new Form { Id = formId }, fields) };
        }
    }

    public static class BusinessDataServiceHelper
    {
        /// <summary>
        /// The object of the form holding its key under Id; the platform's object store is not rebuilt.
        /// </summary>
        public static DynamicObject LoadSingle(Context ctx, object pk, BusinessInfo businessInfo)
        {
            var obj = new DynamicObject();
            obj["Id"] = pk;
            return obj;
        }
    }
}
