/*
 * After install, this adds an FENTITYOPERATETYPE INT column to each diff table and diff backup
 * table listed in T_APM_DATAMONITORMAP whose name passes IsValidTableName. GetMonitorTable reads
 * the map rows. InitDataLogTables turns each usable name into one guarded ALTER statement, runs
 * them all in one batch, and logs how many there were and on which tables. Names are checked first
 * because they are formatted straight into SQL text. There is no exception handling here, so a
 * database error propagates to the caller of OnPostInstall.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Install.Core;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Install.PlugIn
{
    /// <summary>
    /// 业务数据日志相关初始化预插件
    /// </summary>
    [Description("业务数据日志相关初始化预插")]
    public class ApmDataLogInitInstaller : AbstractKDInstaller
    {
        /// <summary>
        /// 安装后执行的过程
        /// </summary>
        /// <param name="s">事件的源</param>
        /// <param name="e">事件参数</param>
        public override void OnPostInstall(object s, AbstractKDInstaller e)
        {
            LoggerWithContext.Info(base.Context, "Instanll PlugIn", $"开始业务数据日志相关初始化预插，DBId：{base.Context.DBId}，DataCenterName：{base.Context.DataCenterName}，DatabaseCategory：{base.Context.DatabaseCategory}。");
            LoggerWithContext.Info(base.Context, "Instanll PlugIn", string.Format("BeginTime:{0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")));

            InitDataLogTables();

            LoggerWithContext.Info(base.Context, "Instanll PlugIn", string.Format("EndTime:{0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")));
            LoggerWithContext.Info(base.Context, "Instanll PlugIn", $"业务数据日志相关初始化预插结束。");
        }

        /// <summary>
        /// 初始化监视日志表（运行时）
        /// </summary>
        private void InitDataLogTables ()
        {
            DynamicObjectCollection logs = this.GetMonitorTable(base.Context);
            //循环日志表
            string diffTableName = string.Empty, diffBackTableName = string.Empty;
            List<string> processes = new List<string>();
            List<string> sqls = new List<string>();
            foreach (DynamicObject log in logs)
            {
                // A null or DBNull value converts to an empty string and is then skipped by the
                // check below.
                diffTableName = Convert.ToString(log["FDIFFTABLENAME"]);
                diffBackTableName = Convert.ToString(log["FDIFFBACKTABLE"]);


                // A name such as T_APM_DIFF01 passes; one with a schema prefix, space or bracket
                // fails the pattern and is skipped without a log entry.
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(diffTableName) && IsValidTableName(diffTableName))
                {
                    // The outer IF skips tables that do not exist and the inner IF skips tables
                    // that already have the column, so a rerun issues no ALTER.
                    sqls.Add(string.Format(@"IF EXISTS (SELECT 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME = '{0}') 
                                             IF NOT EXISTS (SELECT 1 FROM KSQL_USERCOLUMNS WHERE KSQL_COL_TABNAME = '{0}' AND KSQL_COL_NAME IN ('FENTITYOPERATETYPE')) 
                                                ALTER TABLE {0} ADD(FENTITYOPERATETYPE INT)", diffTableName));
                    processes.Add(diffTableName);
                }

                // The backup table is checked on its own, so one map row can yield zero, one or
                // two statements.
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(diffBackTableName) && IsValidTableName(diffBackTableName))
                {
                    sqls.Add(string.Format(@"IF EXISTS (SELECT 1 FROM KSQL_USERTABLES WHERE KSQL_TABNAME = '{0}') 
                                             IF NOT EXISTS (SELECT 1 FROM KSQL_USERCOLUMNS WHERE KSQL_COL_TABNAME = '{0}' AND KSQL_COL_NAME IN ('FENTITYOPERATETYPE')) 
                                                ALTER TABLE {0} ADD(FENTITYOPERATETYPE INT)", diffBackTableName));
                    processes.Add(diffBackTableName);
                }
            }

            // With no usable names the batch call is skipped, but the summary below is still
            // logged with a count of 0.
            if (sqls.Count > 0)
            {
                DBUtils.ExecuteBatch(base.Context, sqls, sqls.Count);
            }
            LoggerWithContext.Info(base.Context, "Instanll PlugIn", string.Format("SQL Count：{0}; tables: {1}", sqls.Count, string.Join(",", processes)));
        }

        /// <summary>
        /// 表名只允许字母、数字和下划线
        /// </summary>
        private static bool IsValidTableName(string tableName)
        {
            // The anchors require the whole name to match, and because of + an empty string fails.
            return Regex.IsMatch(tableName, @"^[A-Za-z0-9_]+$");
        }

        /// <summary>
        /// 获取监视表 
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        private DynamicObjectCollection GetMonitorTable(Context ctx)
        {
            var sql = @"SELECT FWHOLETABLENAME,FDIFFTABLENAME,FWHOLEBACKTABLE,FDIFFBACKTABLE FROM T_APM_DATAMONITORMAP";
            return DBUtils.ExecuteDynamicObject(ctx, sql);
        }
    }
}
