// Stand-in for the installer host: its cloud, group and bill number services.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.YunZhiJia;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Core.YunZhiJia
{
    public class YunZhiJiaInfo
    {
        public string EID { get; set; }

        public bool IsPrivate { get; set; }

        public bool IsSendMsg { get; set; }

        public string CloudServiceHost { get; set; }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class YunZhiJiaServiceHelper
    {
        /// <summary>
        /// From the first row of T_BAS_YUNZHIJIAINFO; an empty one where there is none.
        /// </summary>
        public static YunZhiJiaInfo GetYunZhiJiaInfo(Context ctx)
        {
            var row = DBUtils.ExecuteDynamicObject(ctx, "SELECT FEID, FISPRIVATE, FISSENDMSG, FCLOUDSERVICEHOST FROM T_BAS_YUNZHIJIAINFO LIMIT 1")
                .FirstOrDefault() ?? new DynamicObject();
            return new YunZhiJiaInfo
            {
                EID = ObjectUtils.GetString(row["FEID"]),
                IsPrivate = ObjectUtils.GetString(row["FISPRIVATE"]) == "1",
                IsSendMsg = ObjectUtils.GetString(row["FISSENDMSG"]) == "1",
                CloudServiceHost = ObjectUtils.GetString(row["FCLOUDSERVICEHOST"])
            };
        }

        public static void InitBillConfigMsgList(Context ctx)
        {
            LoggerWithContext.Info(ctx, "YunZhiJia", "the bill message list was set up");
        }
    }

    public static class GroupServiceHelper
    {
        private static readonly string[] LogFields = { "FCREATORID INT", "FCREATEDATE DATETIME", "FMODIFIERID INT", "FMODIFYDATE DATETIME" };

        /// <summary>
        /// Adds the log fields, where missing, to each table that a GroupField of a form names.
        /// </summary>
        public static void BuildAllGroupLogField(Context ctx)
        {
            var tableNames = DBUtils.ExecuteDynamicObject(ctx, "SELECT FID FROM T_META_OBJECTTYPE")
                .SelectMany(row => MetaDataServiceHelper.Load(ctx, ObjectUtils.GetString(row["FID"]), true).BusinessInfo.GetFieldList().OfType<GroupField>())
                .Select(field => field.TableName).Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var tableName in tableNames)
            {
                var columns = DBUtils.ExecuteDynamicObject(ctx, "SELECT KSQL_COL_NAME FROM KSQL_USERCOLUMNS WHERE KSQL_COL_TABNAME = UPPER(@TABLENAME)",
                    null, null, CommandType.Text, new SqlParam("@TABLENAME", KDDbType.String, tableName))
                    .Select(row => ObjectUtils.GetString(row["KSQL_COL_NAME"])).ToList();
                foreach (var field in LogFields.Where(field => !columns.Contains(field.Split(' ')[0])))
                {
                    DBUtils.Execute(ctx, $"ALTER TABLE {tableName} ADD COLUMN {field}");
                }
            }
        }
    }
}

namespace Kingdee.BOS.ServiceHelper.CollaborativeCloud
{
    public static class CollaborativeCloudServiceHelper
    {
        public static void UpdateFormTypeVersion(string[] formIds, long version, Context ctx)
        {
            LoggerWithContext.Info(ctx, "CollaborativeCloud", $"FormTypeVersion of [{string.Join(",", formIds)}] is {version}");
        }
    }
}

namespace Kingdee.BOS.ServiceHelper.BillCodeRule
{
    public static class BillNoRepairServiceHelper
    {
        public static bool BuildBillNoRepairMapTable(Context ctx)
        {
            DBUtils.Execute(ctx, "CREATE TABLE IF NOT EXISTS T_BAS_BILLNOREPAIRMAP (FFORMID VARCHAR(100), FRULEID VARCHAR(100), FTABLENAME VARCHAR(100))");
            return true;
        }

        /// <summary>
        /// Form id to rule ids, of the rules whose FISREPAIR is '1'.
        /// </summary>
        public static Dictionary<string, HashSet<string>> GetAllRepairRules(Context ctx)
        {
            return DBUtils.ExecuteDynamicObject(ctx, "SELECT FID, FBILLFORMID FROM T_BAS_BILLCODERULE WHERE FISREPAIR = '1'")
                .GroupBy(row => ObjectUtils.GetString(row["FBILLFORMID"]))
                .ToDictionary(form => form.Key, form => new HashSet<string>(form.Select(row => ObjectUtils.GetString(row["FID"]))));
        }

        /// <summary>
        /// Creates each rule's table where missing and records it in the map table; gives form id to
        /// (rule id to table name).
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> BuildBillNoRepairTable(Context ctx, Dictionary<string, HashSet<string>> formRules)
        {
            var result = new Dictionary<string, Dictionary<string, string>>();
            foreach (var form in formRules)
            {
                result[form.Key] = new Dictionary<string, string>();
                foreach (var ruleId in form.Value)
                {
                    var tableName = "T_BAS_BILLNOREPAIR_" + ruleId;
                    DBUtils.ExecuteBatch(ctx, new List<SqlObject>
                    {
                        new SqlObject($"CREATE TABLE IF NOT EXISTS \"{tableName}\" (FBILLNO VARCHAR(255))", new List<SqlParam>()),
                        new SqlObject(@"INSERT INTO T_BAS_BILLNOREPAIRMAP (FFORMID, FRULEID, FTABLENAME) SELECT @FFORMID, @FRULEID, @FTABLENAME
WHERE NOT EXISTS (SELECT 1 FROM T_BAS_BILLNOREPAIRMAP WHERE FRULEID = @FRULEID)", new List<SqlParam>
                        {
                            new SqlParam("@FFORMID", KDDbType.String, form.Key),
                            new SqlParam("@FRULEID", KDDbType.String, ruleId),
                            new SqlParam("@FTABLENAME", KDDbType.String, tableName)
                        })
                    });
                    result[form.Key][ruleId] = tableName;
                }
            }
            return result;
        }
    }
}
