/*
 * Before install, this turns on encrypted storage of FSecretKey in T_BOS_AICONFIG through the CVP
 * service, once per database. OnPreInstall wraps Encrypt in timing logs. Encrypt returns early
 * when CVP relation fields already exist for that field. Otherwise it adds a whitelist row and
 * then asks CVP to initialize the field and its existing data.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Cvp;
using Kingdee.BOS.Install.Core;
using System;
using Kingdee.BOS.ServiceHelper.CvpManage;
using Kingdee.BOS.Log;

namespace Kingdee.BOS.Install.PlugIn
{
    /// <summary>
    /// BOSAI配置的安装
    /// </summary>
    public class AIConfigInstaller : AbstractKDInstaller
    {
        public override void OnPreInstall(object s, AbstractKDInstaller e)
        {
            base.OnPreInstall(s, e);
            try
            {
                LoggerWithContext.Info(base.Context, "BOSAI PlugIn", $"服务实例SecretKey加密存储，DBId：{base.Context.DBId}，DataCenterName：{base.Context.DataCenterName}。");
                LoggerWithContext.Info(base.Context, "BOSAI PlugIn", string.Format("BeginTime:{0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")));

                Encrypt();

                LoggerWithContext.Info(base.Context, "BOSAI PlugIn", string.Format("EndTime:{0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")));
                LoggerWithContext.Info(base.Context, "BOSAI PlugIn", $"服务实例SecretKey加密存储。");
            }
            catch (Exception ex)
            {
                // Any failure, including one from the CVP calls, is logged as an error and
                // swallowed, so the install carries on.
                LoggerWithContext.Error(base.Context, "BOSAI", "AIConfigInstaller", ex);
            }
        }
        /// <summary>
        /// 数据加密存储（运行时敏感信息字段加密存储，及增加CVP白名单）
        /// </summary>
        private void Encrypt()
        {
            var cvpRelTable = CvpServiceHelper.GetCvpRelationFieldsTable(base.Context, "T_BOS_AICONFIG", new System.Collections.Generic.List<string> { "FSecretKey" });
            // A non-empty field list means the field was initialized on an earlier run, so
            // returning here keeps a rerun from calling the init a second time.
            if (cvpRelTable.FieldItems != null && cvpRelTable.FieldItems.Count > 0)
            {
                LoggerWithContext.Info(base.Context, "BOSAI PlugIn", "服务实例SecretKey加密存储，已初始化，不需执行。");
                return;
            }
            // 1、预插CVP白名单，FMODIFIERID 用user「Administrator」
            var cvpSql = @"IF NOT EXISTS(SELECT 1 FROM T_BOS_CVPWHITELIST WHERE FOBJECTTYPEID ='BOS_AIConfig' AND FFIELDKEY='FSecretKey')
INSERT INTO T_BOS_CVPWHITELIST(FID,FOBJECTTYPEID,FFIELDKEY,FISENABLE,FISSYSPRESET, FMODIFIERID ,FMODIFYTIME) VALUES('CF702B7A-8F7C-4A13-B08B-81F44DE61236','BOS_AIConfig','FSecretKey','1','1',16394,now());";
            // The IF NOT EXISTS guard keeps a rerun from adding a second whitelist row, and this
            // statement runs before the CVP init call.
            DBUtils.Execute(base.Context, cvpSql);
            // 2、调用CVP加密SDK
            var formId = "BOS_AIConfig";
            var cvpInit = new CvpInitPara
            {
                FormId = formId,
                FieldKeys = new System.Collections.Generic.List<string>() { "FSecretKey" },
                CvpId= "BOS_AICONFIG_FSecretKey_Encrpt",
            };
            // The outcome is not checked: a failed init shows up only through Success and Message
            // in the log below, and nothing is thrown here.
            var cvpSuc = CvpServiceHelper.InitCvpInfoAndHisDatas(base.Context, cvpInit);
            var msg = @"服务实例SecretKey加密存储。执行结果：{0}，消息：{1}";
            msg = string.Format(msg, cvpSuc.Success, cvpSuc.Message);
            LoggerWithContext.Info(base.Context, "BOSAI", msg);
        }
    }
}
