/*
 * On SQL Server only, pre-install builds the bill-number repair tables. It first builds the repair
 * map table, then fetches all repair rules and builds the repair tables from them in one call.
 * Each stage reports failure only through error log entries. There is no try/catch, so an
 * exception from the service helper leaves OnPreInstall.
 */
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Install.Core;
using Kingdee.BOS.Log;
using Kingdee.BOS.ServiceHelper.BillCodeRule;
namespace Kingdee.BOS.Install.PlugIn
{
    /// <summary>
    /// 部署自动构建单据补号表
    /// </summary>
    [System.ComponentModel.Description("部署自动构建单据补号表")]
    public class BuildBillNoRepairInstaller : AbstractKDInstaller
    {
        public override void OnPreInstall(object s, AbstractKDInstaller e)
        {
            // On any other database category the whole step is skipped and nothing is logged.
            if (this.Context.DatabaseCategory == Context.DataBaseCategory.MSSQLSERVER)
            {
                LoggerWithContext.Info(this.Context, "BOS BillNoRepair", 
                    $"安装部署时开始构建单据补号表,DBId:{this.Context.DBId},DataCenterName:{this.Context.DataCenterName}");
 
                // The map table is built before the per-form tables. The second stage still runs
                // when the map build returns false.
                ExecBuildBillNoRepairTable();
                
                LoggerWithContext.Info(this.Context, "BOS BillNoRepair", 
                    $"安装部署时结束构建单据补号表,DBId:{this.Context.DBId},DataCenterName:{this.Context.DataCenterName}");
            }
        }


        /// <summary>
        /// 部署初始化构造补号表
        /// </summary>
        private void ExecBuildBillNoRepairTable()
        {
            //部署初始化构建补号映射表
            BuildBillNoRepairMapTable();
            //部署初始化构造全部业务对象的补号表
            BuildAllFormBillNoRepairTable();
        }

        /// <summary>
        /// 部署初始化构建补号映射表
        /// </summary>
        private void BuildBillNoRepairMapTable()
        {
            //部署初始化构建补号映射表
            if (!BillNoRepairServiceHelper.BuildBillNoRepairMapTable(this.Context))
            {
                // A false return is logged as an error and does not stop the next stage.
                LoggerWithContext.Error(this.Context, "BOS BillNoRepair", 
                    $"安装部署时构建单据补号映射表失败,DBId:{this.Context.DBId},DataCenterName:{this.Context.DataCenterName}");
            }
        }

        /// <summary>
        /// 部署初始化构造全部业务对象的补号表
        /// </summary>
        private void BuildAllFormBillNoRepairTable()
        {
            //获取全部有补号的业务对象
            LoggerWithContext.Info(this.Context, "BOS BillNoRepair",
                $"安装部署时开始获取全部需要构建补号表的业务对象");
            // Each key maps to a set of rule strings, and this whole dictionary is passed
            // unchanged to BuildBillNoRepairTable.
            Dictionary<string, HashSet<string>> allFormRepairRules =
                BillNoRepairServiceHelper.GetAllRepairRules(this.Context);

            // An empty rule set means no build call is made and no error is logged.
            if (allFormRepairRules.Any())
            {
                Dictionary<string, Dictionary<string, string>> allBillNoRepairResult =
                    BillNoRepairServiceHelper.BuildBillNoRepairTable(this.Context, allFormRepairRules);

                // An empty result is logged as a single error covering both total failure and
                // nothing to build, since the code cannot tell them apart. Non-empty results are
                // not inspected further.
                if (allBillNoRepairResult.Count == 0)
                {
                    LoggerWithContext.Error(this.Context, "BOS BillNoRepair",
                        $"安装部署时构建单据补号表全部失败或不需要构建");
                }
            }
        }
    }
}
