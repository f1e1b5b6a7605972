/*
 * Turns on encrypted storage for the certificate number field (FCardNo) of person details during
 * pre-install. The check, whitelist insert and initialisation follow the same sequence as the
 * employee bank-account installer, but this one targets T_BD_PERSONCARD and form DB_Person. When
 * field relations already exist, the step is skipped. Exceptions are logged under this class name
 * and swallowed.
 */
using Kingdee.BOS.Core.Cvp;
using System;
using System.Collections.Generic;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Log;
using Kingdee.BOS.ServiceHelper.CvpManage;
using Kingdee.BOS.Install.Core;

namespace Kingdee.BOS.Install.PlugIn
{
    /// <summary>
    /// 人员详细信息，字段证件号码加密存储
    /// </summary>
    public class BDPersonCardNoEncrptInstaller : AbstractKDInstaller
    {
        public override void OnPreInstall(object s, AbstractKDInstaller e)
        {
            // Base pre-install work happens first, and an exception there is not caught by the
            // block below.
            base.OnPreInstall(s, e);
            try
            {
                LoggerWithContext.Info(this.Context, "BAS PlugIn",
                    $"人员详细信息，字段证件号码加密存储，DBId：{this.Context.DBId}，DataCenterName：{this.Context.DataCenterName}。");
                LoggerWithContext.Info(this.Context, "BAS PlugIn", $"BeginTime:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");
                // Encrypt is bracketed by BeginTime and EndTime entries so its duration can be
                // read from the log.
                Encrypt();
                LoggerWithContext.Info(this.Context, "BAS PlugIn", $"EndTime:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");
                LoggerWithContext.Info(this.Context, "BAS PlugIn", "人员详细信息，字段证件号码加密存储。");
            }
            catch (Exception ex)
            {
                // Catching everything here means a failure in the service call or SQL leaves the
                // install running.
                LoggerWithContext.Error(this.Context, "BAS", "BDPersonCardNoEncrptInstaller", ex);
            }
        }

        /// <summary>
        /// 人员详细信息，字段证件号码加密存储
        /// </summary>
        private void Encrypt()
        {
            //判断是否已经初始化了
            CvpTableRelation relationTable = CvpServiceHelper.GetCvpRelationFieldsTable(this.Context, "T_BD_PERSONCARD", new List<string> { "FCardNo" });
            // Existing relation items mean encryption was set up on an earlier run, so it is not
            // repeated.
            if (relationTable.FieldItems != null && relationTable.FieldItems.Count > 0)
            {
                LoggerWithContext.Info(this.Context, "BAS PlugIn", "员详细信息，字段证件号码加密存储，已初始化，不需执行。");
                return;
            }
          
            // This whitelist row must be in place before InitCvpInfoAndHisDatas runs. The guard
            // skips the insert when a row for DB_Person and FCARDNO already exists.
            string tableColumnSQL = $@"IF NOT EXISTS(SELECT 1 FROM T_BOS_CVPWHITELIST WHERE FOBJECTTYPEID ='DB_Person' AND FFIELDKEY='FCARDNO')
                           INSERT INTO T_BOS_CVPWHITELIST(FID,FOBJECTTYPEID,FFIELDKEY,FISENABLE,FISSYSPRESET, FMODIFIERID ,FMODIFYTIME) VALUES('9AA6281F-B045-4133-9588-5CEC9822076E','DB_Person','FCARDNO','1','1',16394,now());";
            DBUtils.Execute(this.Context, tableColumnSQL);

            string formId = "DB_Person";
            CvpInitPara initPara = new CvpInitPara();
            initPara.FormId = formId;
            initPara.FieldKeys = new List<string>() { "FCardNo" };
            initPara.CvpId = "DB_PersonInit";
            // The outcome is written to the log as Success plus Message, and failure is not raised
            // as an exception.
            CvpInitResult initResult = CvpServiceHelper.InitCvpInfoAndHisDatas(this.Context, initPara);
            string message = "人员详细信息，字段证件号码加密存储。执行结果：{0}，消息：{1}";
            message = string.Format(message, initResult.Success, initResult.Message);
            LoggerWithContext.Info(this.Context, "BAS", message);
        }
    }
}
