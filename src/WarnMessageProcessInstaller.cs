/*
 * Before install, gives warning display entries a default width. Every T_BAS_WARNDISPLAYENTRY row
 * whose FIELDWIDTH is empty or NULL is set to '150'. Rows that already have a width are not
 * touched, and errors are logged without stopping installation.
 */
using System;

using Kingdee.BOS.App.Data;
using Kingdee.BOS.Install.Core;
using Kingdee.BOS.Log;

namespace Kingdee.BOS.Install.PlugIn
{
    public class WarnMessageProcessInstaller : AbstractKDInstaller
    {
        public override void OnPreInstall(object s, AbstractKDInstaller e)
        {
            base.OnPreInstall(s, e);
            try
            {
                LoggerWithContext.Info(Context, "BAS PlugIn", $"WarnSolution fieldDisplay width update, DBId：{Context.DBId}，DataCenterName：{Context.DataCenterName}，BeginTime:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");

                // The empty-string and NULL tests are separate conditions, so both kinds of blank
                // width receive the default.
                string sql = "UPDATE T_BAS_WARNDISPLAYENTRY SET FIELDWIDTH='150' WHERE FIELDWIDTH ='' OR FIELDWIDTH IS NULL";
                DBUtils.Execute(Context, sql);
                LoggerWithContext.Info(Context, "BAS PlugIn", $"WarnSolution fieldDisplay width update EndTime:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(Context, "BAS", $"WarnMessageProcessInstaller:{ex.Message}", ex);
            }
        }
    }
}
