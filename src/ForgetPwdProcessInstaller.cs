/*
 * Clears forgotten-password token and user records before install. Both deletes go to the database
 * together through ExecuteBatch. Any exception is logged with its details and not rethrown, so
 * installation continues.
 */
using System;
using System.Collections.Generic;

using Kingdee.BOS.App.Data;
using Kingdee.BOS.Install.Core;
using Kingdee.BOS.Log;

namespace Kingdee.BOS.Install.PlugIn
{
    public class ForgetPwdProcessInstaller : AbstractKDInstaller
    {
        public override void OnPreInstall(object s, AbstractKDInstaller e)
        {
            base.OnPreInstall(s, e);
            try
            {
                Logger.Info("BAS PlugIn", $"ForgetPwdProcessInstaller update, DBId：{Context.DBId}，DataCenterName：{Context.DataCenterName}，BeginTime:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");

                List<string> sqlList = new List<string>();
                // A row is removed when FPHONE or FMAIL differs from a single space. A row whose
                // phone and mail both equal ' ' stays.
                sqlList.Add("DELETE T_BAS_FORGETPWDTOKEN WHERE FPHONE !=' ' OR FMAIL != ' ';");
                // The user table is filtered with the same condition as the token table.
                sqlList.Add("DELETE T_BAS_FORGETPWDUSER WHERE FPHONE !=' ' OR FMAIL != ' ';");
                DBUtils.ExecuteBatch(Context, sqlList, sqlList.Count);
                Logger.Info("BAS PlugIn", $"ForgetPwdProcessInstaller update EndTime:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");
            }
            catch (Exception ex)
            {
                // This handler covers both deletes, so a failure in either one only logs the
                // error.
                Logger.Error("BAS", $"ForgetPwdProcessInstaller:{ex.Message}", ex);
            }
        }
    }
}
