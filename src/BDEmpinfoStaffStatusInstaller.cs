/*
 * Before install, this copies each staff record's forbid status and document status from
 * T_BD_STAFF into the matching T_BD_STAFFTEMP rows. It uses two correlated UPDATE statements sent
 * as one batch, with start and end times logged around them. Errors are logged with their message
 * and are not rethrown.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Install.Core;
using Kingdee.BOS.Log;
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.Install.PlugIn
{
    /// <summary>
    /// 员工-员工任岗状态更新
    /// </summary>
    public class BDEmpinfoStaffStatusInstaller : AbstractKDInstaller
    {
        public override void OnPreInstall(object s, AbstractKDInstaller e)
        {
            base.OnPreInstall(s, e);
            try
            {
                LoggerWithContext.Info(this.Context, "BAS PlugIn", $"员工-员工任岗状态更新 BeginTime:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");
                List<string> list = new List<string>();
                // Each temp row takes the value from the T_BD_STAFF row with the same FSTAFFID. A
                // temp row with no match gets NULL.
                list.Add("UPDATE T_BD_STAFFTEMP SET FSTAFFFORBIDSTATUS=(SELECT B.FFORBIDSTATUS FROM T_BD_STAFF B WHERE B.FSTAFFID=T_BD_STAFFTEMP.FSTAFFID);");
                list.Add("UPDATE T_BD_STAFFTEMP SET FSTAFFDOCUMENTSTATUS=(SELECT B.FDOCUMENTSTATUS FROM T_BD_STAFF B WHERE B.FSTAFFID=T_BD_STAFFTEMP.FSTAFFID);");
                // The batch size equals the list count, so both updates go out in one batch.
                DBUtils.ExecuteBatch(this.Context, list, list.Count);
                LoggerWithContext.Info(this.Context, "BAS PlugIn", $"员工-员工任岗状态更新EndTime:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(this.Context, "BAS", $"BDEmpinfoStaffStatusInstaller:{ex.Message}", ex);
            }

        }
    }
}
