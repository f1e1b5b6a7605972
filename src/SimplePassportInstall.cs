/*
 * Before install, seeds one simple passport record with the fixed id 101, unless a row with that
 * id already exists. The record gets a newly generated secret, which is encrypted with an
 * AESEncryptor and stored as Base64. It also gets fixed values for the application id, name,
 * validity, forbid status, user name and whitelist flag. Any failure is logged at info level and
 * not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Kingdee.BOS.App.Data;
using Kingdee.BOS.Install.Core;
using Kingdee.BOS.Log;
using Kingdee.BOS.Security;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Install.PlugIn
{
    public class SimplePassportInstall : AbstractKDInstaller
    {
        public override void OnPreInstall(object s, AbstractKDInstaller e)
        {
            // The event's context goes to InitData for the queries, while the logging inside
            // InitData uses the installer's own Context.
            InitData(e.Context);
        }
        public void InitData(Context ctx)
        {
            try
            {
                LoggerWithContext.Info(Context, "BOS", "the SimplePassportInstall is begin");
                string sql = "select * from T_SEC_SIMPLEPASSPORT where fid=101";
                var list = DBUtils.ExecuteDynamicObject(ctx, sql);
                // Because of this check, a rerun leaves an existing record with id 101, including
                // its secret, unchanged.
                if (null == list || list.Count == 0)
                {
                    string FAPPID = "DataView";
                    string FAPPNAME = "数字大屏";
                    // The N format gives 32 hex digits with no dashes.
                    string FAPPSECRET = Guid.NewGuid().ToString("N");
                    AESEncryptor encryptor = new AESEncryptor("SimplePassport");
                    // Those 32 hex digits are also valid Base64 text, so FromBase64String turns
                    // them into 24 bytes, which are encrypted and then encoded back to Base64.
                    FAPPSECRET = encryptor.Encrypt(Convert.FromBase64String(FAPPSECRET)).ToBase64();
                    string FVALIDITYTIME = "10";
                    string FREQUIREWHITELIST = "A";
                    string sql1 = @"insert into T_SEC_SIMPLEPASSPORT(FID,FAPPID,FAPPNAME,FAPPSECRET,FVALIDITYTIME,FFORBIDSTATUS,FUSERNAME,FREQUIREWHITELIST)
                    values(@FID,@FAPPID,@FAPPNAME,@FAPPSECRET,@FVALIDITYTIME,@FFORBIDSTATUS,@FUSERNAME,@FREQUIREWHITELIST) ";
                    List<SqlParam> parameter = new List<SqlParam>();
                    parameter.Add(new SqlParam("@FID", KDDbType.Int32, 101));
                    parameter.Add(new SqlParam("@FAPPID", KDDbType.String, FAPPID));
                    parameter.Add(new SqlParam("@FAPPNAME", KDDbType.String, FAPPNAME));
                    parameter.Add(new SqlParam("@FAPPSECRET", KDDbType.String, FAPPSECRET));
                    parameter.Add(new SqlParam("@FVALIDITYTIME", KDDbType.Int32, FVALIDITYTIME));
                    parameter.Add(new SqlParam("@FFORBIDSTATUS", KDDbType.String, "A"));
                    parameter.Add(new SqlParam("@FUSERNAME", KDDbType.String, "16394"));
                    parameter.Add(new SqlParam("@FREQUIREWHITELIST", KDDbType.String, FREQUIREWHITELIST));
                    DBUtils.Execute(ctx, sql1, parameter);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged at info level, and the end message below is still written.
                LoggerWithContext.Info(Context, "BOS", $"the SimplePassportInstall is error：{ex.Message}");
            }
            LoggerWithContext.Info(Context, "BOS", "the SimplePassportInstall is end");

        }
    }
}
