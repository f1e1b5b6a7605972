/*
 * Rewrites the custom filter setting of stored data rules before install, skipping the management
 * center database. Repair collects rule IDs and handles them one at a time, each in its own try
 * block. For each rule, ExecuteSqlRepair empties the CustomFilterSetting text in both XML columns
 * of T_SEC_DATARULE with dialect SQL. ExecuteDataRepair then rebuilds that setting by serializing
 * the rule loaded through the SEC_DataRule metadata, and writes it back into FXML and FDETAILXML.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using System.Data;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Serialization;
using Kingdee.BOS.ServiceHelper;
using System.Globalization;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Log;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Install.Core;

namespace Kingdee.BOS.Install.PlugIn
{
    public class DataRuleRepairInstaller : AbstractKDInstaller
    {
        public override void OnPreInstall(object sender, AbstractKDInstaller installer)
        {
            LoggerWithContext.Info(this.Context, "Instanll PlugIn", $"开始修复数据规则，DBId：{this.Context.DBId}，DataCenterName：{this.Context.DataCenterName}。");
            if (this.Context.DatabaseCategory == Context.DataBaseCategory.Center_DB)
            {
                LoggerWithContext.Info(this.Context, "Instanll PlugIn", "当前数据库类型为管理中心库，无需修复数据规则。");
            }
            else
            {
                this.Repair(installer.Context);
            }
            LoggerWithContext.Info(this.Context, "Instanll PlugIn", "数据规则修复完毕。");
        }

        public void Repair(Context ctx)
        {
            try
            {
                LoggerWithContext.Info(this.Context, "Instanll PlugIn", "获取需要修复的数据规则ID列表。");
                List<string> ruleIds = GetRepairDataRuleIds(ctx);
                LoggerWithContext.Info(this.Context, "Instanll PlugIn", $"共有{ruleIds.Count}条数据规则需要修复。");
                // An exception is logged and the loop moves on to the next rule. The SQL blanking
                // runs as separate statements before ExecuteDataRepair, so a failure in the latter
                // leaves that rule with an empty CustomFilterSetting.
                foreach (var item in ruleIds)
                {
                    try
                    {
                        LoggerWithContext.Info(this.Context, "Instanll PlugIn", "the data rule repair.data rule id" + item);
                        this.ExecuteSqlRepair(ctx, item);
                        this.ExecuteDataRepair(ctx, item);
                    }
                    catch(Exception ex)
                    {
                        LoggerWithContext.Error(this.Context, "Instanll PlugIn", "the data rule repair is error.data rule id:" + item, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(this.Context, "Instanll PlugIn", $"data rule repair is error.", ex);
            }
        }

        public void ExecuteSqlRepair(Context ctx, string strRuleId)
        {
            // Single quotes are doubled because the ID is formatted into the SQL text, e.g. O'1
            // becomes O''1 inside the quoted literal.
            string safeRuleId = (strRuleId ?? string.Empty).Replace("'", "''");
            string sql_pub_sec_datarule = string.Empty;
            string sql_datarule_detail = string.Empty;
            // SQL Server edits each XML column in place, replacing the first text node under
            // /DataRule/CustomFilterSetting with an empty string. The other three listed database
            // types use updatexml on the same path. For any other DatabaseType both strings stay
            // empty and nothing is executed.
            if (ctx.DatabaseType == DatabaseType.MicrosoftSQLServer)
            {
                sql_pub_sec_datarule = string.Format(@"/*dialect*/
UPDATE T_SEC_DATARULE 
SET FXML.modify('replace value of (/DataRule/CustomFilterSetting/text())[1] with """"') 
WHERE FITEMID='{0}' AND FXML IS NOT NULL
", safeRuleId);

                sql_datarule_detail = string.Format(@"/*dialect*/ 
UPDATE T_SEC_DATARULE 
SET FDETAILXML.modify('replace value of (/DataRule/CustomFilterSetting/text())[1] with """"') 
WHERE FITEMID='{0}' AND FDETAILXML IS NOT NULL
", safeRuleId);
            }
            else if (ctx.DatabaseType == DatabaseType.Mysql || ctx.DatabaseType == DatabaseType.KDORACLE
                || ctx.DatabaseType == DatabaseType.DM)
            {
                sql_pub_sec_datarule = string.Format(@"/*dialect*/
UPDATE T_SEC_DATARULE 
SET FXML = updatexml(FXML,'/DataRule/CustomFilterSetting/text()', '') 
WHERE  FITEMID='{0}' AND FXML IS NOT NULL
", safeRuleId);

                sql_datarule_detail = string.Format(@"/*dialect*/ 
UPDATE T_SEC_DATARULE SET FDETAILXML = updatexml(FDETAILXML,'/DataRule/CustomFilterSetting/text()', '') 
WHERE  FITEMID='{0}' AND FDETAILXML IS NOT NULL
", safeRuleId);
            }

            if (!StringUtils.IsEmpty(sql_pub_sec_datarule))
            {
                DBUtils.Execute(ctx, sql_pub_sec_datarule);
            }

            if (!StringUtils.IsEmpty(sql_datarule_detail))
            {
                DBUtils.Execute(ctx, sql_datarule_detail);
            }
        }

        public void ExecuteDataRepair(Context ctx, string strRuleId)
        {
            // The business metadata is loaded again for every rule. The object returned by
            // LoadSingle is serialized whole and becomes the new CustomFilterSetting for both
            // columns.
            BusinessInfo billMeta = this.GetDataRuleBusinessinfo(ctx);
            DynamicObject dy = BusinessDataServiceHelper.LoadSingle(ctx, strRuleId, billMeta);
            string filterSetting = this.SerializeCustomFilter(billMeta, dy);
            // LoadDataRule reads FXML after ExecuteSqlRepair has emptied its filter text. It can
            // return a blank DataRule when no XML is found, so Id and DataRuleTable are set again
            // before saving.
            var dataRule = LoadDataRule(ctx, strRuleId);
            dataRule.CustomFilterSetting = filterSetting;
            dataRule.DataRuleTable = "T_SEC_DATARULE";
            dataRule.Id = strRuleId;

            this.SaveDataRule(ctx, dataRule);


            var detailDataRule = LoadDetailDataRule(ctx, strRuleId);
            detailDataRule.CustomFilterSetting = filterSetting;
            detailDataRule.Id = strRuleId;
            // SaveDetailDataRule replaces this table name with T_SEC_DATARULE before serializing.
            // Its UPDATE targets the FDETAILXML column of T_SEC_DATARULE regardless.
            detailDataRule.DataRuleTable = "T_SEC_DATARULE_DETAIL";

            this.SaveDetailDataRule(ctx, detailDataRule);

        }

        //获取存储异常的规则数据
        private List<string> GetRepairDataRuleIds(Context ctx)
        {
            // Threshold in bytes for SQL Server's DATALENGTH: a rule is selected when either XML
            // column exceeds 100000 bytes. In the other dialect the WHERE lines are SQL comments,
            // so every FITEMID in T_SEC_DATARULE is returned.
            long limitlen = 100000; // 10万
            string sql = string.Empty;
            List<string> ruleIds = new List<string>();

            if (ctx.DatabaseType == DatabaseType.MicrosoftSQLServer)
            {
                sql = string.Format(@"/*dialect*/ 
SELECT FITEMID FROM T_SEC_DATARULE 
 WHERE DATALENGTH(FXML) > {0}
  OR DATALENGTH(FDETAILXML) > {0}
", limitlen);
            }
            else
            {
                sql = string.Format(@"/*dialect*/ 
SELECT FITEMID FROM T_SEC_DATARULE
--WHERE LENGTH(FXML) > {0}
-- OR LENGTH(FDETAILXML) > {0}
", limitlen);
            }

            using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sql))
            {
                while (dataReader.Read())
                {
                    // IDs are kept as strings via ToString, so a null FITEMID would become an
                    // empty string.
                    string strRuleId = dataReader["FITEMID"].ToString();
                    ruleIds.Add(strRuleId);
                }
            }

            return ruleIds;
        }

        /// <summary>
        /// Returns the larger of the two column lengths for one rule: bytes via DATALENGTH on SQL
        /// Server, LENGTH on the other three listed types, and 0 for any other database type. A
        /// NULL column reads as an empty string and fails TryParse, so it counts as 0. For example,
        /// FXML 120000 with FDETAILXML NULL gives 120000.
        /// </summary>
        public long GetMaxLenght(Context ctx, string strRuleId)
        {
            string safeRuleId = (strRuleId ?? string.Empty).Replace("'", "''");
            string sql = string.Empty;
            if (ctx.DatabaseType == DatabaseType.MicrosoftSQLServer)
            {
                sql = string.Format(@"/*dialect*/ 
SELECT DATALENGTH(FXML) FXMLLEN,DATALENGTH(FDETAILXML) FDETAILXMLLEN FROM T_SEC_DATARULE 
 WHERE FITEMID = '{0}'
", safeRuleId);
            }
            else if (ctx.DatabaseType == DatabaseType.Mysql || ctx.DatabaseType == DatabaseType.KDORACLE
                || ctx.DatabaseType == DatabaseType.DM)
            {
                sql = string.Format(@"/*dialect*/ 
SELECT LENGTH(FXML) FXMLLEN,LENGTH(FDETAILXML) FDETAILXMLLEN FROM T_SEC_DATARULE 
 WHERE FITEMID = '{0}'
", safeRuleId);
            }
            if (StringUtils.IsEmpty(sql))
            {
                return 0;
            }

            long maxLen = 0;

            using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sql))
            {
                while (dataReader.Read())
                {
                    string fxmllen = dataReader[0].ToString();
                    string fDetailxmllen = dataReader[1].ToString();
                    long _fxmllen = 0;
                    if (long.TryParse(fxmllen, out _fxmllen))
                    {
                        maxLen = _fxmllen;
                    }
                    if (long.TryParse(fDetailxmllen, out _fxmllen))
                    {
                        if (maxLen < _fxmllen)
                        {
                            maxLen = _fxmllen;
                        }
                    }
                }
            }

            return maxLen;
        }

        //获取数据规则自定义列表方案的序列化XML
        private string SerializeCustomFilter(BusinessInfo businessInfo, DynamicObject dy)
        {
            DcxmlBinder dcxmlDataBinder = new DynamicObjectDcxmlBinder(businessInfo);
            // With OnlyDbProperty false, non-database properties of the object are also written to
            // the XML. A fixed culture, LCID 2052, is used instead of the current thread's. A null
            // or empty result is returned as an empty string.
            dcxmlDataBinder.OnlyDbProperty = false;
            DcxmlSerializer serializer = new DcxmlSerializer(dcxmlDataBinder);
            CultureInfo culture = new CultureInfo(2052);
            dcxmlDataBinder.Culture = culture;
            string result = serializer.SerializeToString(dy);
            if (!StringUtils.IsEmpty(result))
            {
                return result;
            }
            return "";
        }

        /// <summary>
        /// Starts from a DataRule keyed to T_SEC_DATARULE. An empty key skips the read and returns
        /// that stub; otherwise GetDataRule's result replaces it.
        /// </summary>
        private DataRule LoadDataRule(Context ctx, string pkValue)
        {
            DataRule dataRule = new DataRule
            {
                Id = pkValue,
                DataRuleTable = "T_SEC_DATARULE"
            };
            if (!StringUtils.IsEmpty(pkValue))
            {
                dataRule = GetDataRule(ctx, dataRule);
            }
            return dataRule;
        }
        private DataRule LoadDetailDataRule(Context ctx, string pkValue)
        {
            return GetDetailDataRule(ctx, pkValue);
        }




        //获取数据规则的元数据
        private BusinessInfo GetDataRuleBusinessinfo(Context ctx)
        {
            // The as-cast yields null if the loaded metadata is not a FormMetadata. Reading
            // BusinessInfo then throws, and Repair's per-rule handler catches it.
            FormMetadata meta = MetaDataServiceHelper.Load(ctx, "SEC_DataRule", true) as FormMetadata;
            return meta.BusinessInfo;
        }


        #region 数据规则读取存储
        /// <summary>
        /// 获取数据规则详情
        /// </summary>
        /// <param name="dataRule"></param>
        /// <returns></returns>
        internal DataRule GetDataRule(Context ctx, DataRule dataRule)
        {
            // An empty Id or table returns the input unchanged. A missing row or empty XML returns
            // a new blank DataRule, so callers cannot rely on Id surviving.
            if (StringUtils.IsEmpty(dataRule.Id))
            {
                return dataRule;
            }
            if (StringUtils.IsEmpty(dataRule.DataRuleTable))
            {
                return dataRule;
            }
            string dataRuleXml = string.Empty;
            // The table and key column come from the DataRule and are formatted into the SQL. Only
            // the ID is bound, as an AnsiString parameter.
            using (IDataReader dataReader = DBUtils.ExecuteReader(ctx,
                string.Format("select fxml from {0} where {1}=@fitemid", dataRule.DataRuleTable, dataRule.PrimaryKey), new SqlParam("@fitemid", KDDbType.AnsiString, dataRule.Id)))
            {
                if (dataReader.Read())
                {
                    dataRuleXml = DBReaderUtils.GetString(dataReader, "fxml");
                }
            }
            if (StringUtils.IsEmpty(dataRuleXml))
            {
                return new DataRule();
            }
            DataRuleDcxmlBinder dcxmlDataBinder = new DataRuleDcxmlBinder();
            DcxmlSerializer serializer = new DcxmlSerializer(dcxmlDataBinder);
            object ts = serializer.DeserializeFromString(dataRuleXml);
            // The as-cast gives null when the XML deserializes to another type.
            return ts as DataRule;
        }
        /// <summary>
        /// 保存数据规则
        /// </summary>
        /// <param name="dataRule"></param>
        internal void SaveDataRule(Context ctx, DataRule dataRule)
        {
            // Serializes the whole DataRule and overwrites fxml in the row of DataRuleTable whose
            // PrimaryKey column equals dataRule.Id.
            DcxmlBinder dcxmlDataBinder = new DataRuleDcxmlBinder();
            DcxmlSerializer serializer = new DcxmlSerializer(dcxmlDataBinder);
            string result = serializer.SerializeToString(dataRule);

            List<SqlParam> pars = new List<SqlParam>();
            pars.Add(new SqlParam("@FXML", System.Data.DbType.Xml, result));
            pars.Add(new SqlParam("@FItemId", System.Data.DbType.AnsiString, dataRule.Id));
            DBUtils.Execute(ctx,
                string.Format("update {0} set fxml=@FXML where {1}=@FItemId", dataRule.DataRuleTable, dataRule.PrimaryKey), pars);
        }

        public void SaveDetailDataRule(Context ctx, DataRule dataRule)
        {
            // The caller's table name is overwritten here, so the object is serialized with
            // DataRuleTable set to T_SEC_DATARULE.
            dataRule.DataRuleTable = "T_SEC_DATARULE";
            DcxmlBinder dcxmlDataBinder = new DataRuleDcxmlBinder();
            DcxmlSerializer serializer = new DcxmlSerializer(dcxmlDataBinder);
            string result = serializer.SerializeToString(dataRule);

            List<SqlParam> pars = new List<SqlParam>();
            pars.Add(new SqlParam("@FDETAILXML", KDDbType.Xml, result));
            pars.Add(new SqlParam("@FITEMID", KDDbType.AnsiString, dataRule.Id));

            var sql = "UPDATE T_SEC_DATARULE SET FDETAILXML=@FDETAILXML WHERE FITEMID=@FITEMID";
            DBUtils.Execute(ctx, sql, pars);
        }

        public DataRule GetDetailDataRule(Context ctx, string ruleId)
        {
            // Mirrors GetDataRule but reads FDETAILXML. An empty ID, a missing row or empty XML
            // each yield a blank DataRule, and a non-DataRule deserialization result yields null.
            if (StringUtils.IsEmpty(ruleId)) return new DataRule();
            string xmlString = string.Empty;
            string sql = "SELECT FDETAILXML FROM T_SEC_DATARULE WHERE FITEMID=@FITEMID";
            SqlParam param = new SqlParam("@FITEMID", KDDbType.AnsiString, ruleId);
            using (IDataReader dataReader = DBUtils.ExecuteReader(ctx, sql, param))
            {
                if (dataReader.Read())
                {
                    xmlString = DBReaderUtils.GetString(dataReader, "FDETAILXML");
                }
            }
            if (StringUtils.IsEmpty(xmlString)) return new DataRule();
            DataRuleDcxmlBinder dcxmlDataBinder = new DataRuleDcxmlBinder();
            DcxmlSerializer serializer = new DcxmlSerializer(dcxmlDataBinder);
            object ts = serializer.DeserializeFromString(xmlString);
            return ts as DataRule;
        }
        #endregion

    }
}
