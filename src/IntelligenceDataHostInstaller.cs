/*
 * After install, adjusts the intelligent data service settings on every database except the
 * management center. On a public-cloud deployment it sets FSTATUS to '0' on the schedule entries
 * of type BAS_IntelligenceGetCloud and stops there. Otherwise it loads the
 * BAS_IntelligenceDataSystemParam system parameter. If FIntelligenceUrl starts with one fixed
 * host, it replaces the value with another fixed host and saves the parameter. A missing parameter
 * or an empty URL leaves everything unchanged.
 */
using Kingdee.BOS.Install.Core;
using Kingdee.BOS.Log;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.ComponentModel;

namespace Kingdee.BOS.Install.PlugIn
{
    [Description("智能数据服务默认地址更新")]
    public class IntelligenceDataHostInstaller : AbstractKDInstaller
    {
        public override void OnPostInstall(object s, AbstractKDInstaller e)
        {
            LoggerWithContext.Info(Context, "Instanll PlugIn", $"开始更新智能数据服务默认地址，DBId：{Context.DBId}，DataCenterName：{Context.DataCenterName}。");
            if (Context.DatabaseCategory == Context.DataBaseCategory.Center)
            {
                LoggerWithContext.Info(Context, "Instanll PlugIn", $"当前数据库类型为管理中心库，无需更新智能数据服务默认地址。");
            }
            else
            {
                ExecIntelligenceDataHost();
            }
            LoggerWithContext.Info(Context, "Instanll PlugIn", $"智能数据服务默认地址更新完毕。");
        }

        private void ExecIntelligenceDataHost()
        {
            var IsPublic = DataCenterService.IsDeployAsPublicCloud(Context);

            // The public-cloud branch returns early, so on such deployments the stored URL is
            // never read or changed.
            if (IsPublic)
            {
                //公有云默认关闭智能数据发送发送任务
                string sql = "UPDATE T_BAS_SCHEDULEINFO SET FSTATUS='0' WHERE FSCHEDULETYPEID='BAS_IntelligenceGetCloud'";
                DBServiceHelper.Execute(Context, sql);
                return;
            }

            //公有云迁移后，未修改默认地址的，更新为新的默认地址
            //不需要考虑保留原有值情况
            var param = SystemParameterServiceHelper.Load(Context, 0, 0, "BAS_IntelligenceDataSystemParam", 0, true);
            if (null == param)
                return;

            var url = ObjectUtils.Object2String(param["FIntelligenceUrl"]);
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(url))
                return;

            // The prefix test ignores case, and on a match the whole value is overwritten, so any
            // path that followed the matched host is dropped.
            if (url.StartsWith("https://idata-api.cloud-host.example", StringComparison.OrdinalIgnoreCase))
            {
                // AWS环境的个性化配置
                param["FIntelligenceUrl"] = "https://aws-idata-api.cloud-host.example";
                // Only the matching branch saves, so a URL that does not match causes no write at
                // all.
                SystemParameterServiceHelper.Save(Context, "BAS_IntelligenceDataSystemParam", param, 0, 0, 0);
            }
        }
    }
}
