/*
 * Turns on encrypted storage for the bank account field (FBANKCODE) of the employee form during
 * pre-install. Encrypt first asks the encryption service whether t_BD_EmpinfoBank.FBANKCODE
 * already has field relations. If it does not, it adds a whitelist row and then has the service
 * set up encryption and process the existing data. OnPreInstall brackets that work with start and
 * end log lines, and it logs any exception instead of rethrowing it, so the install step always
 * returns normally.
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
    /// 员工单据，字段银行账号加密存储
    /// </summary>
    public class BDEmpinfoBankCodeEncrptInstaller : AbstractKDInstaller
    {
        public override void OnPreInstall(object s, AbstractKDInstaller e)
        {
            // The base pre-install logic runs before the encryption step, and outside the try
            // block.
            base.OnPreInstall(s, e);
            try
            {
                LoggerWithContext.Info(this.Context, "BAS PlugIn",
                    $"员工单据，字段银行账号加密存储，DBId：{this.Context.DBId}，DataCenterName：{this.Context.DataCenterName}。");
                // The millisecond timestamps before and after Encrypt let the log show how long
                // the setup took.
                LoggerWithContext.Info(this.Context, "BAS PlugIn", $"BeginTime:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");
                Encrypt();
                LoggerWithContext.Info(this.Context, "BAS PlugIn", $"EndTime:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");
                LoggerWithContext.Info(this.Context, "BAS PlugIn", "员工单据，字段银行账号加密存储。");
            }
            catch (Exception ex)
            {
                // The exception is logged but not rethrown, so a failed encryption setup does not
                // abort the install.
                LoggerWithContext.Error(this.Context, "BAS", "BDEmpinfoBankCodeEncrptInstaller", ex);
            }
        }

        /// <summary>
        /// 员工单据，字段银行账号加密存储
        /// </summary>
        private void Encrypt()
        {
            //判断是否已经初始化了
            CvpTableRelation relationTable = CvpServiceHelper.GetCvpRelationFieldsTable(this.Context, "t_BD_EmpinfoBank", new List<string> { "FBANKCODE" });
            // Non-empty FieldItems means the field is already set up, so running the installer
            // again returns here. Null or empty FieldItems counts as not initialised.
            if (relationTable.FieldItems != null && relationTable.FieldItems.Count > 0)
            {
                LoggerWithContext.Info(this.Context, "BAS PlugIn", "员工单据，字段银行账号加密存储，已初始化，不需执行。");
                return;
            }

            // The IF NOT EXISTS guard keeps this to one whitelist row per object type and field
            // key, even if the row already exists. The row is written before the init call below.
            string tableColumnSQL = $@"IF NOT EXISTS(SELECT 1 FROM T_BOS_CVPWHITELIST WHERE FOBJECTTYPEID ='BD_Empinfo' AND FFIELDKEY='FBANKCODE')
                            INSERT INTO T_BOS_CVPWHITELIST(FID,FOBJECTTYPEID,FFIELDKEY,FISENABLE,FISSYSPRESET, FMODIFIERID ,FMODIFYTIME) VALUES('1F4D97ED-35C9-4BC6-9622-E2FB0DCA543F','BD_Empinfo','FBANKCODE','1','1',16394,now());";
            DBUtils.Execute(this.Context, tableColumnSQL);

            string formId = "BD_Empinfo";
            CvpInitPara initPara = new CvpInitPara();
            initPara.FormId = formId;
            initPara.FieldKeys = new List<string>() { "FBANKCODE" };
            initPara.CvpId = "BD_Empinfo_FBANKCODE_Encrpt";
            // A failed result is only logged through Success and Message. It does not throw.
            CvpInitResult initResult = CvpServiceHelper.InitCvpInfoAndHisDatas(this.Context, initPara);
            string message = "员工单据，字段银行账号加密存储。执行结果：{0}，消息：{1}";
            message = string.Format(message, initResult.Success, initResult.Message);
            LoggerWithContext.Info(this.Context, "BAS", message);
        }
    }
}
