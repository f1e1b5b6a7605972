/*
 * Before installation, builds a level table for each group table named by a form's GroupField, and
 * fills it with each group row's path split into per-level columns. OnPreInstall skips the
 * administrative-center database and otherwise calls ExecBuildGroupLevel. That method finds forms
 * whose kernel XML holds a GroupField, loads their metadata and collects the distinct T_ table
 * names. CreateGroupLevelTable creates each missing level table with one FGROUPn column per level
 * of the deepest source path, or refreshes the index and key of an existing one. It returns only
 * the new tables, which GetCustomGroupData fills with separate SQL Server and Oracle/Sybase
 * scripts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Install.Core;
using Kingdee.BOS.Log;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Install.PlugIn
{
    /// <summary>
    /// Installer plug-in whose work all starts in OnPreInstall; the private helpers are called from
    /// there in a fixed order: collect tables, create level tables, then fill the new ones.
    /// </summary>
    [Description("部署自动构建分组级次信息表")]
    public class BuildGroupLevelInstaller : AbstractKDInstaller
    {
        /// <summary>
        /// The closing log line is written on both paths. Exceptions not caught inside
        /// ExecBuildGroupLevel pass out of this method.
        /// </summary>
        public override void OnPreInstall(object s, AbstractKDInstaller e)
        {
            LoggerWithContext.Info(base.Context, "Install PlugIn",
                $"安装部署时开始创建分组级次信息，DBId：{base.Context.DBId}，DataCenterName：{base.Context.DataCenterName}。");

            if (base.Context.DatabaseCategory == Kingdee.BOS.Context.DataBaseCategory.AdministrativeCenter)
            {
                LoggerWithContext.Info(base.Context, "Install PlugIn",
                    "当前数据库类型为管理中心库，无需创建分组级次信息。");
            }
            else
            {
                ExecBuildGroupLevel();
            }

            LoggerWithContext.Info(base.Context, "Install PlugIn",
                    $"安装部署时创建分组级次信息结束。");
        }

        /// <summary>
        /// Runs stages whose output feeds the next: form ids, then one GroupField per form, then
        /// distinct table names, then creation and filling. Each stage is framed by begin and end
        /// time logs.
        /// </summary>
        private void ExecBuildGroupLevel()
        {
            LoggerWithContext.Info(base.Context, "Install PlugIn",
                    $"开始获取所有基础资料FormId");

            LoggerWithContext.Info(base.Context, "Install PlugIn",
                    $"BeginTime:{ DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");

            List<string> allFormIds = new List<string>();

            string queryFormIdsSql = string.Empty;
            // Only SQL Server and the Oracle family get a query; for any other database type the
            // method returns here and nothing is built. This early return also means
            // CreateGroupLevelTable's depth query, which has only these two dialects, is never
            // reached for other types.
            if (base.Context.DatabaseType == Kingdee.BOS.DatabaseType.SqlServer)
            {
                // Selects object types with model type 400, dev type other than 2, whose kernel
                // XML contains a GroupField element, using SQL Server's xml exist() method.
                queryFormIdsSql = @"/*dialect*/SELECT FID FROM T_META_OBJECTTYPE WHERE FMODELTYPEID = 400 AND FDEVTYPE<>2
                        AND FKERNELXML.exist('/FormMetadata/BusinessInfo/BusinessInfo/Elements/GroupField')=1";
            }
            else if (base.Context.DatabaseType == Kingdee.BOS.DatabaseType.Oracle || base.Context.DatabaseType == Kingdee.BOS.DatabaseType.Sybase || base.Context.DatabaseType == Kingdee.BOS.DatabaseType.SybaseIQ)
            {
                // Same filter for Oracle, Sybase and SybaseIQ, using existsnode on the XML column.
                queryFormIdsSql = @"/*dialect*/SELECT FID FROM T_META_OBJECTTYPE WHERE FMODELTYPEID = 400 AND FDEVTYPE<>2
                        AND existsnode(fkernelxml, '/FormMetadata/BusinessInfo/BusinessInfo/Elements/GroupField')=1";
            }
            else
            {
                return;
            }

            using (IDataReader reader = DBUtils.ExecuteReader(base.Context, queryFormIdsSql))
            {
                while (reader.Read())
                {
                    string id = Convert.ToString(reader[0]);
                    // Null or blank ids are skipped, so no empty form id reaches the metadata
                    // load.
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        allFormIds.Add(id);
                    }
                }
            }

            LoggerWithContext.Info(base.Context, "Install PlugIn",
                 $"EndTime:{ DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");

            LoggerWithContext.Info(base.Context, "Install PlugIn",
                     $"获取所有基础资料FormId完毕");


            LoggerWithContext.Info(base.Context, "Install PlugIn",
                    $"开始获取所有基础资料中分组字段");

            LoggerWithContext.Info(base.Context, "Install PlugIn",
                    $"BeginTime:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");

            Dictionary<string, GroupField> dicGroupFields = new Dictionary<string, GroupField>();

            // Each form has its own try block, so a failed load or any exception in the body only
            // skips that form after an error log.
            foreach (var formId in allFormIds)
            {
                try
                {
                    LoggerWithContext.Info(base.Context, "Install PlugIn",
                        $"开始获取标识为“{formId}”的基础资料中的分组字段信息。");

                    // A result that is null or is not a FormMetadata is skipped without a log.
                    FormMetadata meta = MetaDataServiceHelper.Load(base.Context, formId, true) as FormMetadata;

                    if (meta == null)
                    {
                        continue;
                    }

                    var fields = meta.BusinessInfo.GetFieldList();

                    // Only the first GroupField in the field list is taken, so a form with several
                    // group fields contributes just that one.
                    GroupField groupField = fields.FirstOrDefault(n => n is GroupField) as GroupField;
                    if (groupField!=null)
                    {
                        // Keyed by the loaded form's Id, not by formId from the query.
                        // Dictionary.Add throws on a repeated key; the catch below logs it and the
                        // first field stored for that Id is kept.
                        dicGroupFields.Add(meta.BusinessInfo.GetForm().Id, groupField);
                    }
                }
                catch (Exception ex)
                {
                    LoggerWithContext.Error(base.Context, "Install PlugIn",
                        $"获取标识为“{formId}”的基础资料中的分组字段信息时发生未知异常，错误提示信息：{ex.Message}", ex);
                }
            }

            LoggerWithContext.Info(base.Context, "Install PlugIn",
                 $"EndTime:{ DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");

            LoggerWithContext.Info(base.Context, "Install PlugIn",
                     $"获取所有基础资料中分组字段完毕");

            LoggerWithContext.Info(base.Context, "Install PlugIn",
                    $"开始获取所有分组字段对应表名");

            LoggerWithContext.Info(base.Context, "Install PlugIn",
                    $"BeginTime:{ DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");

            List<string> groupTableNames = new List<string>();
            foreach (var item in dicGroupFields.Values)
            {
                // A table is kept only if its name is non-blank, starts with T_ in any case, is
                // not yet listed and is not t_bd_unitgroup_groupinfo. The list check is
                // case-sensitive, so T_X and t_x would both be kept, while the exclusion ignores
                // case. Two forms sharing one group table yield one entry.
                if (!string.IsNullOrWhiteSpace(item.TableName) && item.TableName.StartsWith("T_", StringComparison.OrdinalIgnoreCase) && !groupTableNames.Contains(item.TableName)
                    && !item.TableName.Equals("t_bd_unitgroup_groupinfo", StringComparison.OrdinalIgnoreCase))
                {
                    groupTableNames.Add(item.TableName);
                }

            }

            LoggerWithContext.Info(base.Context, "Install PlugIn",
                 $"EndTime:{ DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");

            LoggerWithContext.Info(base.Context, "Install PlugIn",
                     $"获取所有分组字段对应表名完毕");

            LoggerWithContext.Info(base.Context, "Install PlugIn",
                    $"开始创建所有分组级次信息表");

            LoggerWithContext.Info(base.Context, "Install PlugIn",
                    $"BeginTime:{ DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");

            // Returns only the tables whose level table was created in this run. Existing level
            // tables get index and key upkeep but are not refilled below.
            List<TempObj> tempObjs = CreateGroupLevelTable(groupTableNames);

            LoggerWithContext.Info(base.Context, "Install PlugIn",
                 $"EndTime:{ DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");

            LoggerWithContext.Info(base.Context, "Install PlugIn",
                     $"创建所有分组级次信息表完毕");

            LoggerWithContext.Info(base.Context, "Install PlugIn",
                    $"开始获取所有分组级次信息");

            LoggerWithContext.Info(base.Context, "Install PlugIn",
                    $"BeginTime:{ DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");
            // Fills the new level tables. Unlike the earlier stages, nothing here catches a SQL
            // failure, so it propagates out of OnPreInstall.
            GetCustomGroupData(tempObjs);

            LoggerWithContext.Info(base.Context, "Install PlugIn",
                 $"EndTime:{ DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");

            LoggerWithContext.Info(base.Context, "Install PlugIn",
                     $"获取所有分组级次信息完毕");

        }

        private List<TempObj> CreateGroupLevelTable(List<string> groupTableNames)
        {
            // The three buffers are reused across iterations and emptied in finally, so each
            // table's batch holds only its own statements.
            List<TempObj> tempObjs = new List<TempObj>();
            StringBuilder groupSql = new StringBuilder();
            List<string> lstSql = new List<string>();
            StringBuilder sbSql = new StringBuilder();
            string strGroupLevelTableName = string.Empty;
            string strPrimaryKey = string.Empty;
            string strIndexName = string.Empty;
            foreach (var strGroupTableName in groupTableNames)
            {
                // A source table that does not exist is skipped without a log and gets no level
                // table.
                if (!DBUtils.IsExistTable(base.Context, strGroupTableName))
                    continue;
                TempObj obj = new TempObj();
                strGroupLevelTableName = GetGroupLevelTableName(strGroupTableName);
                strPrimaryKey = GetPrimaryKeyName(strGroupLevelTableName);
                // The index name is built from the source table name, while the key name comes
                // from the level table name.
                strIndexName = GetIndexName(strGroupTableName);
                try
                {
                    // For an existing level table, the index on FGROUPID is dropped so it can be
                    // created again below. No TempObj is added, so the table keeps its rows.
                    if (DBUtils.IsExistTable(base.Context, strGroupLevelTableName))
                    {
                        string strIndex = $"IF EXISTS (SELECT 1 FROM KSQL_INDEXES WHERE KSQL_INDNAME = '{strIndexName}') DROP INDEX {strGroupLevelTableName}.{strIndexName}";
                        lstSql.Add(strIndex);
                        string strIdSql = string.Empty;
                        // On Oracle-family databases, ID is renumbered 1..n by ROWNUM before the
                        // key is applied again.
                        if (base.Context.DatabaseType == Kingdee.BOS.DatabaseType.Oracle || base.Context.DatabaseType == Kingdee.BOS.DatabaseType.Sybase || base.Context.DatabaseType == Kingdee.BOS.DatabaseType.SybaseIQ)
                        {
                            strIdSql = $"/*dialect*/UPDATE {strGroupLevelTableName} T SET T.ID=ROWNUM ";
                            lstSql.Add(strIdSql);
                        }
                    }
                    else
                    {
                        int iCount = 0;
                        sbSql.AppendLine("/*dialect*/");
                        if (base.Context.DatabaseType == Kingdee.BOS.DatabaseType.SqlServer)
                        {
                            // Depth is the largest count of dots in the source FFULLPARENTID plus
                            // one. A row whose path is '.7.15' has two dots and gives 3, so
                            // FGROUP1 to FGROUP3 are created.
                            sbSql.AppendLine($"select max(LEN(FFUllParentid) - LEN(REPLACE(ffullparentid,'.',''))) + 1 from {strGroupTableName}");
                        }
                        if (base.Context.DatabaseType == Kingdee.BOS.DatabaseType.Oracle || base.Context.DatabaseType == Kingdee.BOS.DatabaseType.Sybase || base.Context.DatabaseType == Kingdee.BOS.DatabaseType.SybaseIQ)
                        {
                            sbSql.AppendLine($"select max(length(FFUllPARENTID) - length(replace(FFUllPARENTID,'.',''))) + 1 from {strGroupTableName}");
                        }
                        iCount = DBUtils.ExecuteScalar<int>(base.Context, sbSql.ToString());
                        // obj is filled and added only after the CREATE TABLE text is queued; if
                        // the batch then fails, the catch below removes it.
                        BuildCreateTableSql(groupSql, lstSql, strGroupTableName, strGroupLevelTableName, iCount, strPrimaryKey);
                        obj.GroupTableName = strGroupTableName;
                        obj.GroupLevelTableName = strGroupLevelTableName;
                        obj.LevelNum = iCount;
                        tempObjs.Add(obj);
                    }
                    // Runs for both new and existing level tables. The FGROUPID index is created
                    // only when no index by that name exists, then P_ALTERPK is called with the
                    // key name, the table and the ID column.
                    string strSql = $"IF NOT EXISTS (SELECT 1 FROM KSQL_INDEXES WHERE KSQL_INDNAME = '{strIndexName}') CREATE INDEX {strIndexName} ON {strGroupLevelTableName} ( FGROUPID ); ";
                    lstSql.Add(strSql);
                    string strPKSql = $"EXEC P_ALTERPK '{strPrimaryKey}', '{strGroupLevelTableName}', 'ID', '1' ";
                    lstSql.Add(strPKSql);
                    // Sends this table's statements as one batch of size 100. A new table runs
                    // CREATE TABLE, CREATE INDEX, P_ALTERPK; an existing one runs DROP INDEX, the
                    // Oracle ID update where it applies, CREATE INDEX, P_ALTERPK.
                    DBUtils.ExecuteBatch(base.Context, lstSql, 100);
                }
                catch (Exception ex)
                {
                    // A failure on one table is logged as an error and its item is taken out of the
                    // result, so it is not filled; the loop goes on with the next table, and the
                    // finally block clears the buffers so no SQL carries over.
                    LoggerWithContext.Error(base.Context, "Install PlugIn",ex.Message, ex);
                    tempObjs.Remove(obj);
                }
                finally
                {
                    groupSql.Clear();
                    lstSql.Clear();
                    sbSql.Clear();
                }
            }
            // Holds one entry per level table created without error, in the order of
            // groupTableNames.
            return tempObjs;
        }

        // 构建创建分组级次表的SQL语句
        private void BuildCreateTableSql(StringBuilder groupSql, List<string> lstSql, string groupTableName, string groupLevelTableName, int iCount, string strPrimaryKey)
        {
            // Writes into the caller's groupSql buffer and appends the finished text to lstSql;
            // the caller clears groupSql afterwards.
            groupSql.AppendLine($"  CREATE TABLE {groupLevelTableName} ( ");
            // ID is an identity starting at 1, so on SQL Server a single fill of the new table
            // numbers rows 1..n, which the row loop in GetCustomGroupData walks.
            groupSql.AppendLine(" ID INT IDENTITY(1,1)");
            groupSql.AppendLine(" ,FID  INT DEFAULT 0  ");
            groupSql.AppendLine(" ,FNUMBER VARCHAR(100) NULL");
            groupSql.AppendLine(" ,FGROUPID NVARCHAR(36) NULL");
            groupSql.AppendLine(" ,FPARENTID INT ");
            groupSql.AppendLine(" ,FFULLPARENTID  VARCHAR(500)");
            groupSql.AppendLine(" , FLEFT INT ");
            groupSql.AppendLine(" ,FRIGHT INT");
            groupSql.AppendLine(" ,SEQ NVARCHAR(500) ");
            groupSql.AppendLine(" ,FORDERBY INT");
            groupSql.AppendLine(" ,FLevel INT");
            if (iCount > 0)
            {
                // Adds one FGROUPn column per level; iCount 3 adds FGROUP1, FGROUP2 and FGROUP3,
                // and iCount 0 or less adds none.
                for (int i = 1; i <= iCount; i++)
                {
                    groupSql.AppendLine($" ,FGROUP{i} VARCHAR(8)");
                }
            }
            // The key constraint is appended without a line break, and the closing parenthesis
            // ends the statement.
            groupSql.Append($" ,CONSTRAINT {strPrimaryKey} PRIMARY KEY (ID)");
            groupSql.AppendLine("  ) ");
            lstSql.Add(groupSql.ToString());
        }

        private string GetPrimaryKeyName(string strTableName)
        {
            // Names of up to 27 characters lose their first two and gain PK_, one character longer
            // in total: 'T_AB_GROUPLEVEL' gives 'PK_AB_GROUPLEVEL'. Longer names lose three, so
            // the result keeps the input's length.
            string strPkName = string.Empty;
            if (strTableName.Length <= 27)
            {
                strPkName = "PK_" + strTableName.Substring(2);
            }
            else
            {
                strPkName = "PK_" + strTableName.Substring(3);
            }
            return strPkName;
        }

        private string GetIndexName(string strTableName)
        {
            // Names of up to 26 characters lose their first two and gain IDX_, two longer in
            // total: 'T_AB_GROUP' gives 'IDX_AB_GROUP'. Longer names lose four, so the result
            // keeps the input's length.
            string indexName = string.Empty;
            if (strTableName.Length <= 26)
            {
                indexName = "IDX_" + strTableName.Substring(2);
            }
            else
            {
                indexName = "IDX_" + strTableName.Substring(4);
            }
            return indexName;
        }

        // 自定义分组
        private void GetCustomGroupData(List<TempObj> tempObjs)
        {
            // For each new level table, queues a fill statement, then either the level-split
            // script or a plain FLevel=1 update. These run in one batch before the next table.
            StringBuilder sbSql = new StringBuilder();
            List<String> lstSql = new List<string>();
            foreach (var item in tempObjs)
            {
                #region 拼接
                if (base.Context.DatabaseType == Kingdee.BOS.DatabaseType.SqlServer)
                {
                    sbSql.AppendLine("/*dialect*/");
                    // Recursive CTE from root rows (FPARENTID=0) down through FPARENTID=FID links,
                    // so only rows reachable from a root are inserted. Each path is the source
                    // FFULLPARENTID plus '.' and FID, or '.' and FID when the source path is
                    // empty: root 7 gets '.7', and child 15 with source path '.7' gets '.7.15'.
                    sbSql.AppendLine(" WITH TEMPGROUP AS ( ");
                    sbSql.AppendLine(" \tSELECT FID,FNUMBER,FGROUPID,FPARENTID,");
                    sbSql.AppendLine("  (CASE WHEN LEN(FFULLPARENTID)>0 THEN LTRIM(FFULLPARENTID)+'.'++CAST(FID AS VARCHAR) ELSE '.'");
                    sbSql.AppendLine("   \t+CAST(FID AS VARCHAR)END)AS FFULLPARENTID");
                    sbSql.AppendLine("   ,FLEFT,FRIGHT ,CAST(replicate(0,5-len(CAST(ROW_NUMBER() OVER (ORDER BY FID) AS NVARCHAR(max))))+CAST(ROW_NUMBER() OVER (ORDER BY FID) AS NVARCHAR(max)) AS NVARCHAR(max))AS SEQ ");
                    sbSql.AppendFormat("   FROM {0} WHERE FPARENTID=0 ",item.GroupTableName);
                    sbSql.AppendLine(" UNION ALL ");
                    sbSql.AppendLine(" SELECT C.FID,C.FNUMBER,C.FGROUPID,C.FPARENTID,");
                    sbSql.AppendLine("  \t(CASE WHEN LEN(C.FFULLPARENTID)>0 THEN ltrim(C.FFULLPARENTID)+'.'+CAST(C.FID AS VARCHAR) ");
                    sbSql.AppendLine("   ELSE '.'+CAST(C.FID AS VARCHAR)  END) as FFULLPARENTID");
                    sbSql.AppendLine("  ,C.FLEFT,C.FRIGHT ,");
                    sbSql.AppendLine(" (");
                    sbSql.AppendLine(" CAST(");
                    // SEQ is the parent's SEQ plus a sibling number padded to five digits plus the
                    // depth, and a root's is its number padded the same way, so sorting SEQ as text
                    // puts each child after its parent and before the next root, e.g. "00001" then
                    // "00001000011".
                    sbSql.AppendLine(" \tP.SEQ+ replicate(0,5-len(CAST(ROW_NUMBER() OVER (ORDER BY C.FFULLPARENTID) AS NVARCHAR(max))))  ");
                    sbSql.AppendLine(" +CAST(ROW_NUMBER() OVER (ORDER BY C.FFULLPARENTID) AS NVARCHAR(max))+");
                    sbSql.AppendLine(" CAST(LEN(C.FFULLPARENTID)-LEN(REPLACE(C.FFULLPARENTID,'.','')) AS VARCHAR(Max))");
                    sbSql.AppendLine(" AS NVARCHAR(max) )");
                    sbSql.AppendLine("\t)\tAS SEQ");
                    sbSql.AppendFormat(" \tFROM {0} C INNER JOIN TEMPGROUP P ON C.FPARENTID=P.FID ", item.GroupTableName);
                    sbSql.AppendLine(" )");
                    // FORDERBY numbers the rows by SEQ ascending, so it follows the
                    // parent-before-child order. ID comes from the identity column.
                    sbSql.AppendLine($"  INSERT /*+append*/ INTO {item.GroupLevelTableName}");
                    sbSql.AppendLine(" (FID,FNUMBER,FGROUPID,FPARENTID,FFULLPARENTID ,FLEFT,FRIGHT,SEQ,FORDERBY)");
                    sbSql.AppendLine("  SELECT  FID,FNUMBER,FGROUPID,FPARENTID,FFULLPARENTID ,FLEFT,FRIGHT,SEQ ,");
                    sbSql.AppendLine("  ROW_NUMBER() OVER (ORDER BY SEQ  ASC ) BC  FROM TEMPGROUP  ");
                    sbSql.AppendLine("ORDER BY SEQ ");

                    lstSql.Add(sbSql.ToString());
                    sbSql.Clear();
                    // The split runs only when LevelNum is above 0; otherwise every row just gets
                    // FLevel 1.
                    if (item.LevelNum > 0)
                    {
                        sbSql.AppendLine("/*dialect*/");
                        sbSql.AppendLine("  DECLARE @separator CHAR(1),@Item VARCHAR(8)");
                        sbSql.AppendLine("  DECLARE @CurrentIndex  INT,@NextIndex INT,@Length  INT  ");
                        sbSql.AppendLine("  DECLARE @J INT");
                        sbSql.AppendLine(" DECLARE @FFULLPARENTID VARCHAR(Max), @PCOUNT INT");
                        sbSql.AppendLine(" DECLARE @I INT,@COLUMN VARCHAR(8),@SQLSTR VARCHAR(MAX)");
                        // Walks ID from 1 to the row count, relying on the fresh identity values
                        // running 1..n.
                        sbSql.AppendLine($" SELECT @PCOUNT=COUNT(1) FROM {item.GroupLevelTableName} ");
                        sbSql.AppendLine(" SET @I=0 ");
                        sbSql.AppendLine(" SET @separator='.'");
                        sbSql.AppendLine("  WHILE @I<@PCOUNT ");
                        sbSql.AppendLine(" BEGIN ");
                        sbSql.AppendLine(" SET @J=0 ");
                        sbSql.AppendLine(" SET @COLUMN='FGROUP' ");
                        sbSql.AppendLine("  \tSET @I=@I+1");
                        // The leading dot is cut and a trailing dot added, so every piece ends at
                        // a dot: '.7.15.42' becomes '7.15.42.'.
                        sbSql.AppendLine($"  SELECT @FFULLPARENTID=SUBSTRING(LTRIM(FFULLPARENTID),2,LEN(FFULLPARENTID))+'.' FROM {item.GroupLevelTableName} WHERE ID=@I ");
                        // A path of one character or less, such as a bare dot, is skipped, so that
                        // row's FGROUP columns and FLevel are not set.
                        sbSql.AppendLine(" \tIF LEN(@FFULLPARENTID)>1");
                        sbSql.AppendLine(" \tBEGIN");
                        sbSql.AppendLine(" SET @CurrentIndex=1 ");
                        sbSql.AppendLine(" SET @Length=DATALENGTH(@FFULLPARENTID) ");
                        // Each pass cuts the piece up to the next dot and writes it into FGROUPj
                        // with FLevel=j by dynamic SQL. For '7.15.42.' this sets FGROUP1=7,
                        // FGROUP2=15, FGROUP3=42, and the last update leaves FLevel=3.
                        sbSql.AppendLine(" WHILE @CurrentIndex<@Length ");
                        sbSql.AppendLine(" BEGIN ");
                        sbSql.AppendLine(" SET @J=@J+1 ");
                        sbSql.AppendLine(" SET @COLUMN='FGROUP'+CAST(@J AS VARCHAR(8)) ");
                        sbSql.AppendLine(" SET @NextIndex=CHARINDEX(@separator,@FFULLPARENTID,@CurrentIndex)");
                        sbSql.AppendLine(" SET @Item=SUBSTRING(@FFULLPARENTID,@CurrentIndex,@NextIndex-@CurrentIndex) ");
                        sbSql.AppendLine(" SET @CurrentIndex=@NextIndex+1 ");
                        sbSql.AppendLine($"  SET @SQLSTR='UPDATE {item.GroupLevelTableName} SET '+@COLUMN+' = '+@Item+',FLevel='+CAST(@J AS VARCHAR(8))+' WHERE ID='+CAST(@I AS VARCHAR(8)) ");
                        sbSql.AppendLine(" \t   EXEC (@SQLSTR)");
                        sbSql.AppendLine(" \t     END");
                        sbSql.AppendLine("   \tEND");
                        sbSql.AppendLine(" \tEND");
                        sbSql.AppendLine("");
                        sbSql.AppendLine("");
                        sbSql.AppendLine("");
                        lstSql.Add(sbSql.ToString());
                        sbSql.Clear();
                    }
                    else
                    {
                        sbSql.AppendLine($" /*dialect*/UPDATE {item.GroupLevelTableName} SET FLevel=1  ");
                        lstSql.Add(sbSql.ToString());
                        sbSql.Clear();
                    }

                }
                // Oracle-family script. One hierarchical INSERT takes the CTE's place, and ROWNUM
                // fills ID, SEQ and FORDERBY, so all three follow the START WITH / CONNECT BY
                // traversal order and ID runs 1..n for the loop below.
                if (base.Context.DatabaseType == Kingdee.BOS.DatabaseType.Oracle || base.Context.DatabaseType == Kingdee.BOS.DatabaseType.SybaseIQ || base.Context.DatabaseType == Kingdee.BOS.DatabaseType.Sybase)
                {
                    sbSql.AppendLine("/*dialect*/");

                    #region 第一阶段
                    sbSql.AppendLine($"INSERT /*+append*/ INTO {item.GroupLevelTableName}");
                    sbSql.AppendLine(" ( ID,FID,FNUMBER,FGROUPID,FPARENTID,FFULLPARENTID ,FLEFT,FRIGHT,SEQ,FORDERBY)");
                    sbSql.AppendLine(" SELECT ROWNUM,FID,FNUMBER,FGROUPID,FPARENTID,");
                    sbSql.AppendLine(" (CASE");
                    sbSql.AppendLine("   WHEN LENGTH(FFULLPARENTID)>0 THEN LTRIM(FFULLPARENTID)||'.'||TO_CHAR(FID) ELSE '.'||TO_CHAR(FID) ");
                    sbSql.AppendLine("   END)  AS FFULLPARENTID");
                    sbSql.AppendLine("  ,FLEFT,FRIGHT,ROWNUM AS SEQ,ROWNUM AS FORDERBY");
                    sbSql.AppendFormat("  FROM {0} ", item.GroupTableName);
                    // As in the SQL Server branch, only rows reachable from FPARENTID=0 roots are
                    // inserted.
                    sbSql.AppendLine("  START WITH FPARENTID=0 ");
                    sbSql.AppendLine("  CONNECT BY PRIOR FID=FPARENTID");

                    lstSql.Add(sbSql.ToString());
                    sbSql.Clear();
                    #endregion
                    if (item.LevelNum > 0)
                    {
                        #region 第二阶段
                        // PL/SQL block doing the same split as the SQL Server loop, using
                        // INSTR/SUBSTR and one EXECUTE IMMEDIATE per piece, with a single COMMIT
                        // after all rows.
                        sbSql.AppendLine("/*dialect*/");
                        sbSql.AppendLine("  DECLARE ");
                        sbSql.AppendLine("  separator char(1);");
                        sbSql.AppendLine("  Item varchar2(8);");
                        sbSql.AppendLine("  CurrentIndex  INT;");
                        sbSql.AppendLine("  NextIndex INT;");
                        sbSql.AppendLine("  Lengths  INT  ; ");
                        sbSql.AppendLine("  J INT;");
                        sbSql.AppendLine("  SQLSTR VARCHAR2(4000);");
                        sbSql.AppendLine("  PCOUNTS NUMBER; ");
                        sbSql.AppendLine("  I NUMBER;");
                        sbSql.AppendLine("  PFULLPARENTID varchar(1000);");
                        sbSql.AppendLine("  COLUM VARCHAR(1000); ");
                        sbSql.AppendLine("  BEGIN ");
                        sbSql.AppendLine($"   SELECT   COUNT(1) into PCOUNTS FROM {item.GroupLevelTableName}; ");
                        sbSql.AppendLine("   I:=0; ");
                        sbSql.AppendLine("   separator:='.'; ");
                        sbSql.AppendLine("   WHILE I<PCOUNTS ");
                        sbSql.AppendLine("   LOOP ");
                        sbSql.AppendLine("   J:=0; ");
                        sbSql.AppendLine("   I:=I+1; ");
                        // SELECT INTO needs exactly one row with ID=I, which the ROWNUM-based IDs
                        // from the insert above provide for 1..n.
                        sbSql.AppendLine($"  SELECT SUBSTR(LTRIM(FFULLPARENTID),2,LENGTH(FFULLPARENTID))||'.' INTO PFULLPARENTID FROM {item.GroupLevelTableName} WHERE ID=I;");
                        sbSql.AppendLine("   IF LENGTH(PFULLPARENTID)>1 ");
                        sbSql.AppendLine("   THEN");
                        sbSql.AppendLine("   CurrentIndex:=1; ");
                        sbSql.AppendLine("   Lengths:=LENGTH(PFULLPARENTID); ");
                        sbSql.AppendLine("   WHILE CurrentIndex<Lengths ");
                        sbSql.AppendLine("   LOOP ");
                        sbSql.AppendLine("  J:=J+1;");
                        sbSql.AppendLine("   COLUM:='FGROUP'||J;");
                        sbSql.AppendLine("   NextIndex:=INSTR(PFULLPARENTID,separator,CurrentIndex);");
                        sbSql.AppendLine("   Item:=SUBSTR(PFULLPARENTID,CurrentIndex,NextIndex-CurrentIndex);");
                        sbSql.AppendLine("   CurrentIndex:=NextIndex+1;");
                        sbSql.AppendLine($"      SQLSTR:='UPDATE {item.GroupLevelTableName} SET '||COLUM||' = '||Item||',FLevel='||J||' WHERE ID='||I;");
                        sbSql.AppendLine("   EXECUTE IMMEDIATE  SQLSTR;");
                        sbSql.AppendLine("     END LOOP;");
                        sbSql.AppendLine("    END IF; ");
                        sbSql.AppendLine("   END LOOP;");
                        sbSql.AppendLine("   COMMIT;");
                        sbSql.AppendLine(" END;");
                        sbSql.AppendLine("");
                        lstSql.Add(sbSql.ToString());
                        sbSql.Clear();
                        #endregion
                    }
                    else
                    {
                        sbSql.AppendLine($"/*dialect*/UPDATE {item.GroupLevelTableName} SET FLevel=1 ");
                        lstSql.Add(sbSql.ToString());
                        sbSql.Clear();
                    }
                }
                #endregion
                // Runs this table's statements in order, fill before split, in batches of 10.
                // Nothing here catches a failure, so one error stops the remaining tables.
                DBUtils.ExecuteBatch(base.Context, lstSql,10);
                sbSql.Clear();
                lstSql.Clear();
            }
        }

        /// <summary>
        /// Appends LEVEL, first cutting names of 25 characters or more to their first 24, so the
        /// result is at most 29 characters, then uppercases: 'T_ab_group' gives 'T_AB_GROUPLEVEL'.
        /// </summary>
        private string GetGroupLevelTableName(string groupTableName)
        {
            string strLevelTableName = string.Empty;
            if (groupTableName.Length >= 25)
            {
                strLevelTableName = groupTableName.Substring(0, 24) + "LEVEL";
            }
            else
            {
                strLevelTableName = groupTableName + "LEVEL";
            }
            return strLevelTableName.ToUpper();
        }

    }



    /// <summary>
    /// Carries one newly created level table from CreateGroupLevelTable to GetCustomGroupData.
    /// LevelNum is the deepest path found, equal to the number of FGROUPn columns, and a value
    /// above 0 selects the split script.
    /// </summary>
    public class TempObj
    {

        /// <summary>
        /// 分组原始表名称
        /// </summary>
        public string GroupTableName
        {
            get;set;
        }

        /// <summary>
        /// 分组级次表名称
        /// </summary>
        public string GroupLevelTableName
        {
            get; set;
        }

        /// <summary>
        /// 分组级次
        /// </summary>
        public int LevelNum
        {
            get;set;
        }
    }
}
