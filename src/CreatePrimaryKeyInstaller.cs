/*
 * Adds primary keys to a fixed set of workflow and back-data tables before install, skipping the
 * management center database. Repair runs one stored-procedure call per table, each in its own try
 * block. A failing statement is logged and the remaining tables are still processed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Serialization;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Log;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Install.Core;

namespace Kingdee.BOS.Install.PlugIn
{
	[Description("T_ASC_PROCINSTLOCKER等数据表增加主键")]
	public class CreatePrimaryKeyInstaller : AbstractKDInstaller
	{
        public override void OnPreInstall(object sender, AbstractKDInstaller installer)
        {
            LoggerWithContext.Info(this.Context, "Instanll PlugIn", string.Format("开始修复数据表主键，DBId：{0}，DataCenterName：{1}。", this.Context.DBId, this.Context.DataCenterName));
            // Center_DB databases are only logged. Every other database category is repaired with
            // the installer's context.
            if (this.Context.DatabaseCategory == Context.DataBaseCategory.Center_DB)
            {
                LoggerWithContext.Info(this.Context, "Instanll PlugIn", "当前数据库类型为管理中心库，无需修复数据表主键。");
            }
            else
            {
                this.Repair(installer.Context);
            }
            LoggerWithContext.Info(this.Context, "Instanll PlugIn", "数据表主键修复完毕。");
        }

        /// <summary>
        /// 批量执行sql脚本进行数据规则修复
        /// </summary>
        /// <param name="ctx"></param>
        public void Repair(Context ctx)
		{
            try
            {
                //sql脚本中包含事物处理
                List<string> sqlMergedPks = new List<string>
                {
                    //SQLServer V2.8与V3.1没有主键
                    @"EXEC P_ALTERPK 'PK_T_ASC_PROCINSTLOCKER', 'T_ASC_PROCINSTLOCKER', 'FID', '1';",//重复执行会报错，但没关系，主要是跨schema执行
                    @"EXEC P_ALTERPK 'PK_T_BOS_BACKDATAPLUGIN_L', 'T_BOS_BACKDATAPLUGIN_L', 'FPKID', '1';",
                    //SQLServer V2.8没有主键
                    @"EXEC P_ALTERPK 'PK_T_BOS_BACKDATARULEPLUGIN', 'T_BOS_BACKDATARULEPLUGIN', 'FID', '1';",
                    @"EXEC P_ALTERPK 'PK_T_BOS_BACKDATARULEPLUGIN_L', 'T_BOS_BACKDATARULEPLUGIN_L', 'FPKID', '1';",
                    //SQLServer V2.8没有主键
                    @"EXEC P_ALTERPK 'PK_T_BOS_BACKDATARULEREL_L', 'T_BOS_BACKDATARULEREL_L', 'FPKID', '1';",
                    //SQLServer V2.8没有主键
                    @"EXEC P_ALTERPK 'PK_T_WF_QUICKAUDITLOG', 'T_WF_QUICKAUDITLOG', 'FID', '1';"
                };
                // Each entry calls P_ALTERPK with a constraint name, a table and a key column. Per
                // the existing note, a repeated run can raise an error; the inner catch logs it
                // without stopping the loop.
                foreach (string strSql in sqlMergedPks)
                {
                    try
                    {
                        // IndexOf gives the entry's position for the log. The six strings are
                        // distinct, so each index names one table, e.g. 0 for
                        // T_ASC_PROCINSTLOCKER.
                        LoggerWithContext.Info(Context, "Instanll PlugIn", $"primary key repair {sqlMergedPks.IndexOf(strSql)}");
                        DBUtils.Execute(ctx, strSql);
                    }
                    catch (Exception ex)
                    {
                        LoggerWithContext.Error(Context, "Instanll PlugIn", $"primary key repair error :{sqlMergedPks.IndexOf(strSql)}", ex);
                    }
                }


            }
            catch (Exception ex)
            {
                // Only reached if building the list or the loop itself throws, since each
                // statement's errors are caught above.
                LoggerWithContext.Error(this.Context, "Instanll PlugIn", $"primary key repair is error.", ex);
            }
        }
	}
}
