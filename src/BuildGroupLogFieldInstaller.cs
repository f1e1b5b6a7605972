/*
 * Before installation, calls GroupServiceHelper.BuildAllGroupLogField for the install context,
 * with log lines before and after, on every database category.
 */
using System;
using System.ComponentModel;
using Kingdee.BOS.Install.Core;
using Kingdee.BOS.Log;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.Install.PlugIn
{
    [Description("部署自动构建分组数据表日志字段(创建人/创建时间等)")]
    public class BuildGroupLogFieldInstaller : AbstractKDInstaller
    {
        public override void OnPreInstall(object s, AbstractKDInstaller e)
        {
            Logger.Info("BOS BuildGroupLogField",
                $"安装部署时开始构建分组数据表日志字段,DBId:{base.Context.DBId},DataCenterName:{base.Context.DataCenterName}");
            // Any exception from the build is logged as an error and not rethrown, so installation
            // continues and the end log is still written.
            try
            {
                GroupServiceHelper.BuildAllGroupLogField(base.Context);
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(base.Context, "Install PlugIn", "构建分组数据表日志字段失败", ex);
            }
            Logger.Info("BOS BuildGroupLogField",
                $"安装部署时结束构建分组数据表日志字段,DBId:{base.Context.DBId},DataCenterName:{base.Context.DataCenterName}");
        }
    }
}
