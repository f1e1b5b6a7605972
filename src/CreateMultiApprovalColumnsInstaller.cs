/*
 * Brings the multi-level approval tables listed in T_WF_MULTIAPPROVALDESC up to the current column
 * layout before install, and skips the management center database. The pre-install hook first runs
 * AlterMultiApprovalReceiver on tables that already have FRECEIVERNAMES. It then runs
 * ExecCreateMultiApprovalColumns to add FASCPROCINSTSTATE and FRECEIVERNAMES wherever either is
 * missing. Because the alter pass runs first, a table that only gets its columns in this run is
 * not part of this run's alter pass. Both passes read column metadata from KSQL_USERCOLUMNS, and a
 * failure on a single table is logged rather than rethrown.
 */
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Install.Core;
using Kingdee.BOS.Log;
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace Kingdee.BOS.Install.PlugIn
{
    [Description("创建多级审核表的FRECEIVERNAMES、FASCPROCINSTSTATE字段")]
    public class CreateMultiApprovalColumnsInstaller : AbstractKDInstaller
    {
        public override void OnPreInstall(object s, AbstractKDInstaller e)
        {
            LoggerWithContext.Info(Context, "Instanll PlugIn", $"开始调整多级审核表相关字段，DBId：{Context.DBId}，DataCenterName：{Context.DataCenterName}。");
            // The center database needs no change; every other database category runs both passes
            // in this order.
            if (Context.DatabaseCategory == Context.DataBaseCategory.Center)
            {
                LoggerWithContext.Info(Context, "Instanll PlugIn", $"当前数据库类型为管理中心库，无需调整多级审核表相关字段。");
            }
            else
            {
                AlterMultiApprovalReceiver();
                ExecCreateMultiApprovalColumns();
            }
            LoggerWithContext.Info(Context, "Instanll PlugIn", $"多级审核表相关字段调整结束。");
        }

        private void ExecCreateMultiApprovalColumns()
        {
            LoggerWithContext.Info(Context, "Instanll PlugIn", "创建多级审核表的FRECEIVERNAMES、FASCPROCINSTSTATE字段");
            LoggerWithContext.Info(Context, "Instanll PlugIn", $"BeginTime:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");

            LoggerWithContext.Info(Context, "Instanll PlugIn", "获取需要增加字段的多级审核表");

            // The inner join on FID keeps only description rows whose table appears in the column
            // catalog. The two left joins yield NULL for a missing column, and the WHERE keeps
            // tables that lack at least one of the two. Example: a table with FASCPROCINSTSTATE
            // but without FRECEIVERNAMES comes back with ASCFIELDNAME set and RECEIVERFIELDNAME
            // NULL.
            var sql = @" SELECT A.FMATABNAME,B.KSQL_COL_NAME AS ASCFIELDNAME,C.KSQL_COL_NAME AS RECEIVERFIELDNAME FROM T_WF_MULTIAPPROVALDESC A
                            JOIN KSQL_USERCOLUMNS K ON A.FMATABNAME = K.KSQL_COL_TABNAME AND K.KSQL_COL_NAME = 'FID'
                            LEFT JOIN KSQL_USERCOLUMNS B ON A.FMATABNAME = B.KSQL_COL_TABNAME AND B.KSQL_COL_NAME = 'FASCPROCINSTSTATE'
                            LEFT JOIN KSQL_USERCOLUMNS C ON A.FMATABNAME = C.KSQL_COL_TABNAME AND C.KSQL_COL_NAME = 'FRECEIVERNAMES'
                            WHERE B.KSQL_COL_NAME IS NULL OR C.KSQL_COL_NAME IS NULL";
            var ds = DBUtils.ExecuteDataSet(Context, sql);

            // A NULL column arrives as DBNull, whose ToString is empty, so each flag is true only
            // when the matching column was found.
            var matables = ds.Tables[0].Rows.Cast<DataRow>().Select(dr => new
            {
                TableName = dr["FMATABNAME"].ToString(),
                ASCFieldExists = !string.IsNullOrEmpty((dr["ASCFieldName"] ?? "").ToString()),
                ReceiverFieldExists = !string.IsNullOrEmpty((dr["ReceiverFieldName"] ?? "").ToString())
            }).ToList();

            LoggerWithContext.Info(Context, "Instanll PlugIn", $"共有{matables.Count}个多级审核表需要增加字段");


            matables.ForEach(tb =>
            {
                // Each table has its own try block, so a failure on one table is logged and the
                // loop goes on with the rest.
                try
                {
                    // Only the missing column is created, so in the example above only
                    // FRECEIVERNAMES would be added.
                    if (!tb.ASCFieldExists)
                    {
                        FormDBUtils.CreateMultiApprovalASCProcInstState(Context, tb.TableName);
                    }
                    if (!tb.ReceiverFieldExists)
                    {
                        FormDBUtils.CreateMultiApprovalReceiver(Context, tb.TableName);
                    }
                }
                catch (Exception ex)
                {
                    // Interpolating tb prints the whole anonymous object, including the table name
                    // and both flags.
                    LoggerWithContext.Info(Context, "Instanll PlugIn", $"Error:多级审核表{tb}创建字段失败 {ex.Message}");
                }
            });
            LoggerWithContext.Info(Context, "Instanll PlugIn", $"EndTime:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");
            LoggerWithContext.Info(Context, "Instanll PlugIn", "多级审核表的FRECEIVERNAMES、FASCPROCINSTSTATE字段创建完毕");
        }

        private void AlterMultiApprovalReceiver()
        {
            LoggerWithContext.Info(Context, "Instanll PlugIn", "开始修改多级审核表FApprovalReceiver字段");
            LoggerWithContext.Info(Context, "Instanll PlugIn", $"BeginTime:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");

            // ReceiverFieldName不为空，则一定已经创建了FRECEIVERNAMES、FASCPROCINSTSTATE这两个字段，因此这里只需要判断ReceiverFieldName存在即可
            var sql = @" SELECT A.FMATABNAME,C.KSQL_COL_NAME AS RECEIVERFIELDNAME FROM T_WF_MULTIAPPROVALDESC A
                            JOIN KSQL_USERCOLUMNS K ON A.FMATABNAME = K.KSQL_COL_TABNAME AND K.KSQL_COL_NAME = 'FID'
                            LEFT JOIN KSQL_USERCOLUMNS C ON A.FMATABNAME = C.KSQL_COL_TABNAME AND C.KSQL_COL_NAME = 'FRECEIVERNAMES'
                            WHERE C.KSQL_COL_NAME IS NOT NULL";
            var ds = DBUtils.ExecuteDataSet(Context, sql);

            // The WHERE clause already limits the rows to tables that have FRECEIVERNAMES, so
            // ReceiverFieldExists is true for every returned row and the check in the loop always
            // passes.
            var matables = ds.Tables[0].Rows.Cast<DataRow>().Select(dr => new
            {
                TableName = dr["FMATABNAME"].ToString(),
                ReceiverFieldExists = !string.IsNullOrEmpty((dr["ReceiverFieldName"] ?? "").ToString())
            }).ToList();

            LoggerWithContext.Info(Context, "Instanll PlugIn", $"共有{matables.Count}个多级审核表需要修改FApprovalReceiver");


            matables.ForEach(tb =>
            {
                try
                {
                    if (tb.ReceiverFieldExists)
                    {
                        // A failure on one table is caught and logged here, in the same way as in
                        // the create pass.
                        FormDBUtils.AlterMultiApprovalReceiver(Context, tb.TableName);
                    }
                }
                catch (Exception ex)
                {
                    LoggerWithContext.Info(Context, "Instanll PlugIn", $"Error:多级审核表{tb}修改FApprovalReceiver字段失败 {ex.Message}");
                }
            });
            LoggerWithContext.Info(Context, "Instanll PlugIn", $"EndTime:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");
            LoggerWithContext.Info(Context, "Instanll PlugIn", "多级审核表修改FApprovalReceiver字段完毕");
        }
    }
}
