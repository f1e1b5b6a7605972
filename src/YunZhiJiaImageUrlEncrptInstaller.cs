/*
 * Before install, turns on encrypted storage for the FUrl field of the SEC_XTUser form, whose data
 * is held in T_SEC_XTuserMap. Encrypt first asks whether FUrl already has an encryption relation
 * and returns if it does. Otherwise it adds the field to the whitelist, then has the helper set up
 * the SEC_XTUse_FURL_Encrpt key and process existing data, and logs the helper's result.
 * Exceptions are logged by OnPreInstall and not rethrown.
 */
using System;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Cvp;
using Kingdee.BOS.Install.Core;
using Kingdee.BOS.Log;
using Kingdee.BOS.ServiceHelper.CvpManage;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Install.PlugIn
{
    public class YunZhiJiaImageUrlEncrptInstaller : AbstractKDInstaller
    {

        public override void OnPreInstall(object s, AbstractKDInstaller e)
        {
            base.OnPreInstall(s, e);
            try
            {
                LoggerWithContext.Info(Context, "BAS PlugIn", $"云之家用户映射单据，字段图像FURL加密存储，DBId：{Context.DBId}，DataCenterName：{Context.DataCenterName}。");
                LoggerWithContext.Info(Context, "BAS PlugIn", $"BeginTime:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");
                Encrypt();
                LoggerWithContext.Info(Context, "BAS PlugIn", $"EndTime:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");
                LoggerWithContext.Info(Context, "BAS PlugIn", $"云之家用户映射单据，字段图像FURL加密存储。");
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(Context, "BAS", "YunZhiJiaImageUrlEncrptInstaller", ex);
            }
        }

        private void Encrypt()
        {
            var cvpRelation = CvpServiceHelper.GetCvpRelationFieldsTable(Context, "T_SEC_XTuserMap", new System.Collections.Generic.List<string>() { "FUrl" });
            // A non-empty FieldItems list means initialization has already happened, so a rerun
            // stops here without touching the data again.
            if (cvpRelation.FieldItems != null && cvpRelation.FieldItems.Count > 0)
            {
                LoggerWithContext.Info(Context, "BAS PlugIn", "云之家用户映射单据，字段图像FURL加密存储,已初始化，不需执行。");
                return;
            }

            // The IF NOT EXISTS guard prevents a second whitelist row with the same fixed id on a
            // rerun. The row is marked as enabled and system preset.
            var whiteListSql = @"IF NOT EXISTS(SELECT 1 FROM T_BOS_CVPWHITELIST WHERE FOBJECTTYPEID ='SEC_XTUser' AND FFIELDKEY='FURL')
                           INSERT INTO T_BOS_CVPWHITELIST(FID,FOBJECTTYPEID,FFIELDKEY,FISENABLE,FISSYSPRESET, FMODIFIERID ,FMODIFYTIME) VALUES('3B270F06-6C08-4CC1-9396-E15A380F511B','SEC_XTUser','FURL','1','1',16394,now());";
            DBUtils.Execute(Context, whiteListSql);

            var initPara = new CvpInitPara();
            initPara.FormId = "SEC_XTUser";
            initPara.FieldKeys = new System.Collections.Generic.List<string>() { "FUrl" };
            initPara.CvpId = "SEC_XTUse_FURL_Encrpt";
            var initRet = CvpServiceHelper.InitCvpInfoAndHisDatas(Context, initPara);

            string msg = "云之家用户映射单据，字段云之家图像加密存储。执行结果：{0}，消息：{1}";
            // A failed initialization only shows up in the logged Success flag and Message; it
            // does not throw here.
            msg = string.Format(msg, initRet.Success, initRet.Message);
            LoggerWithContext.Info(Context, "BAS", msg);
        }
    }
}
