/*
 * After install, sets up two encryption settings for mobile features. First it saves a
 * quick-approval key setting that covers the FKDCAppPubKey entry of the MOB_LightAppConfig
 * parameter. Then, only if the MOB_ReimbBankAcountKey setting does not exist yet, it creates that
 * setting and encrypts every non-blank value stored in T_MOB_USERCONFIG under one fixed key. All
 * of these updates are written in a single batch. Once that setting exists, later runs skip this
 * pass. Errors are caught at two levels and logged, and CvpEncrypt falls back to the plain value
 * when encryption fails.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Cvp;
using Kingdee.BOS.Core.Metadata.Util;
using Kingdee.BOS.Install.Core;
using Kingdee.BOS.Log;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.ServiceHelper.CvpManage;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Kingdee.BOS.Install.PlugIn
{
    public class MobParamterSystemInstaller : AbstractKDInstaller
    {
        public override void OnPostInstall(object s, AbstractKDInstaller e)
        {
            base.OnPostInstall(s, e);
            try
            {
                // 初始化cvp密钥
                LoggerWithContext.Info(Context, "MOB Install PlugIn", "快捷审批密钥和cvp密钥更新开始,Id:MOB_QuickApprovalKey，key:FKDCAppPubKey");
                CvpCreateSetting setting = new CvpCreateSetting
                {
                    Id = "MOB_QuickApprovalKey",
                    Name = "快捷审批密钥加密",
                    EnableIV = true,
                    IsSysPreSet = true,
                    IsVisible = false
                };
                List<string> keys = new List<string>();
                keys.Add("FKDCAppPubKey");
                ThirdPartySystemServiceHelper.SaveSysParamter(e.Context, setting, "MOB_LightAppConfig", keys);
                LoggerWithContext.Info(Context, "MOB Install PlugIn", "快捷审批密钥和cvp密钥更新结束,Id:MOB_QuickApprovalKey，key:FKDCAppPubKey");

                // 银行账号加密存储
                LoggerWithContext.Info(Context, "MOB Install PlugIn", "掌上报销银行账号加密开始");
                // The existence check is the only guard against encrypting values that are already
                // encrypted.
                if (!CvpServiceHelper.IsCvpSettingExists(e.Context, "MOB_ReimbBankAcountKey"))
                {
                    // The boolean result is not checked, so the encryption pass below runs
                    // whatever it returns.
                    CreateCvpSetting(e.Context, "MOB_ReimbBankAcountKey", "掌上报销银行账号");

                    try
                    {
                        string sql = "SELECT  FID,FUSERID,FKEY, FVALUE FROM T_MOB_USERCONFIG WHERE FKEY = @KEY";
                        List<SqlParam> paras = new List<SqlParam>()
                        {
                            new SqlParam("@KEY", KDDbType.String, "624D5CB8-101D-43A1-A7B8-2B57AFBE1626"),
                        };

                        var models = DBUtils.ExecuteDynamicObject(e.Context, sql, null, null, CommandType.Text, paras.ToArray());
                        // This return leaves OnPostInstall entirely, so the closing log line is
                        // not written when no rows match.
                        if (models == null || !models.Any()) return;
                        List<SqlObject> updateCommands = new List<SqlObject>();
                        foreach (var item in models)
                        {
                            string fid = Convert.ToString(PropertyUtil.GetPropertyValue(item, "FID"));
                            string value = Convert.ToString(PropertyUtil.GetPropertyValue(item, "FVALUE"));
                            // Blank values get no update command; for example, three rows with one
                            // blank value produce two commands.
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                // If encryption throws, CvpEncrypt returns the input unchanged, so
                                // that row's update writes back its original value.
                                string newValue = CvpEncrypt(e.Context, "MOB_ReimbBankAcountKey", value);
                                SqlObject command = new SqlObject(@"UPDATE T_MOB_USERCONFIG SET FVALUE=@NEWVALUE WHERE FID = @FID",
                                                                  new List<SqlParam>() { new SqlParam(@"@NEWVALUE", KDDbType.String, newValue),
                                                                  new SqlParam(@"@FID", KDDbType.String, fid) });
                                updateCommands.Add(command);
                            }
                        }
                        // A failure in the batch goes to the inner handler and is logged under the
                        // CvpEncryptAllBankList tag. The outer flow then continues to the closing
                        // log line.
                        DBUtils.ExecuteBatch(e.Context, updateCommands);
                    }
                    catch (Exception ex)
                    {
                        LoggerWithContext.Error(Context, "MOB", "MobParamterSystemInstaller_CvpEncryptAllBankList", ex);
                    }
                }
                LoggerWithContext.Info(Context, "MOB Install PlugIn", "掌上报销银行账号加密结束");
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(Context, "MOB", "MobParamterSystemInstaller", ex);
            }
        }

        /// <summary>
        /// Uses the same flags as the quick-approval setting and returns the helper's result, which
        /// its only caller ignores.
        /// </summary>
        private bool CreateCvpSetting(Context ctx, string cvpId, string name)
        {
            CvpCreateSetting cvpCreateSetting = new CvpCreateSetting
            {
                Id = cvpId,
                Name = name,
                EnableIV = true, // 加密服务生成密文时初始向量是否要固定
                IsSysPreSet = true, // 是否系统预制
                IsVisible = false // 银行账号加密属性是否可见
            };

            return CvpServiceHelper.CreateCvpSetting(ctx, cvpCreateSetting);
        }

        /// <summary>
        /// Encryption errors are logged and the plain value is returned, so no exception ever
        /// leaves this method.
        /// </summary>
        private string CvpEncrypt(Context ctx, string cvpId, string value)
        {
            try
            {
                return CvpServiceHelper.EnCvp(ctx, cvpId, value);

            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(Context, "MOB", "MobParamterSystemInstaller_CvpEncrypt", ex);
                return value;
            }
        }
    }
}
