/*
 * Before install, adds an FDBID column to T_BOS_ISCCQSERVER when the column catalog does not list
 * it. On databases other than the management center, it then writes the current database id into
 * rows that still hold the column default. Any failure is logged and not rethrown.
 */
using System;
using System.Text;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Install.Core;
using Kingdee.BOS.Log;

namespace Kingdee.BOS.Install.PlugIn
{
    [System.ComponentModel.Description("部署自动构建苍穹连接器服务器新增DBID字段")]
    public class IscServerInstaller : AbstractKDInstaller
    {
        public override void OnPreInstall(object s, AbstractKDInstaller e)
        {
            base.OnPreInstall(s, e);
            try
            {
                LoggerWithContext.Info(Context, "Install PlugIn", $"安装部署时开始构建苍穹连接器服务器配置，DBId：{Context.DBId}，DataCenterName：{Context.DataCenterName}。");

                var fieldSql = new StringBuilder();
                // The catalog check lets a rerun skip the ALTER once the column exists. The new
                // column is NOT NULL with a default of a single space, so existing rows start with
                // ' '.
                fieldSql.AppendLine("IF NOT EXISTS (SELECT 1 FROM KSQL_USERCOLUMNS WHERE KSQL_COL_TABNAME = 'T_BOS_ISCCQSERVER' AND KSQL_COL_NAME IN ('FDBID'))");
                fieldSql.AppendLine("ALTER TABLE T_BOS_ISCCQSERVER ADD (FDBID VARCHAR(36) DEFAULT ' ' NOT NULL)");
                DBUtils.Execute(Context, fieldSql.ToString());

                // The center database keeps the column but gets no id written into it.
                if (Context.DatabaseCategory != Context.DataBaseCategory.Center)
                {
                    // Only rows still at the ' ' default get the id, so an id that is already set
                    // is kept.
                    var sql = "UPDATE T_BOS_ISCCQSERVER SET FDBID=@FDBID WHERE FDBID = ' '";
                    var param = new SqlParam("@FDBID", KDDbType.AnsiString, Context.DBId);
                    DBUtils.Execute(Context, sql, param);
                }

                LoggerWithContext.Info(Context, "Install PlugIn", "安装部署时构建苍穹连接器服务器配置结束。");
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(Context, "BOS", $"IscServerInstaller:{ex.Message}", ex);
            }
        }
    }
}
