/*
 * Runs after install to set the base platform's collaborative-cloud switch and the matching
 * console menu rows for the context's database. InitData first reads a user-parameter marker. If
 * no BD_BasePlatform parameter row exists, it inserts one directly through InitSysParam.
 * Otherwise, while the marker is not yet true, it derives isNeedInit from the existing
 * YunZhiJiaInfo and saves that value into the loaded parameter object. Both paths then call
 * UpdateMenuInfo, which rewrites menu rows by raw SQL and bumps FormTypeVersion for the configured
 * forms, and the marker is written as "true" at the end.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Core.YunZhiJia;
using Kingdee.BOS.Install.Core;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.ServiceHelper.CollaborativeCloud;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.Install.PlugIn
{
	public class CollaborativeCloudConfigInstaller : AbstractKDInstaller
	{
        /// <summary>
        /// Form IDs read once, when the type is first used, from the comma-separated YzjRelFormIds
        /// setting. Empty entries are dropped, so "a,,b," yields two IDs. UpdateMenuInfo passes
        /// them to UpdateFormTypeVersion.
        /// </summary>
        protected static string[] YzjRelFormIdArr = KDConfiguration.Current.YzjRelFormIds.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
        /// <summary>
        /// Runs the base post-install step first, then initializes with the installer's context.
        /// InitData's logging uses this.Context, while its database work uses the passed ctx.
        /// </summary>
        public override void OnPostInstall(object sender, AbstractKDInstaller installer)
        {
            base.OnPostInstall(sender, installer);
            InitData(installer.Context);
        }

        public void InitData(Context ctx)
        {
            try
            {
                bool isDone = false;
                // The marker is stored under user "-1" with the key
                // CollaborativeCloudConfigInstaller. It is only written at the end of the try
                // block, so any exception before that leaves it unset and the next install run
                // repeats the work. TryParse leaves bResult false for a missing or non-boolean
                // value.
                string exeResult = UserParamterServiceHelper.Load(ctx, "-1", -1, "CollaborativeCloudConfigInstaller");
                bool bResult = false;
                bool.TryParse(exeResult, out bResult);
                if (bResult)
                {
                    isDone = true;
                }

                // Defaults to true, and only the existing-parameter branch can turn it off. A
                // database without a BD_BasePlatform row therefore gets its row inserted with the
                // switch True.
                bool isNeedInit = true;

                LoggerWithContext.Info(this.Context, "BOS", "the CollaborativeCloudConfigInstaller is begin");
                LoggerWithContext.Info(this.Context, "BOS", "the CollaborativeCloudConfigInstaller DataCenter:" + ctx.DataCenterName);
                DynamicObject newBasePlatform = SystemParameterServiceHelper.Load(ctx, 0L, 0L, "BD_BasePlatform", 0L, true);
                FormMetadata formMeta = (FormMetadata)MetaDataServiceHelper.Load(ctx, "BD_BasePlatform", true);
                BusinessInfo businessInfo = formMeta.BusinessInfo;
                // When there is no parameter row yet, this branch runs whatever the marker says.
                // It inserts the row directly and calls UpdateMenuInfo with isNeedInit true.
                if (newBasePlatform == null)
                {
                    LoggerWithContext.Info(this.Context, "BOS", "the CollaborativeCloudConfigInstaller paramObj is null");
                    InitSysParam(ctx);
                    this.UpdateMenuInfo(ctx, isNeedInit);
                    YunZhiJiaServiceHelper.InitBillConfigMsgList(ctx);
                }
                else if (!isDone)
                {
                    YunZhiJiaInfo info = YunZhiJiaServiceHelper.GetYunZhiJiaInfo(ctx);
                    // Any sign of an existing setup turns the switch and menus off instead of
                    // initializing them: a non-blank EID (with or without IsPrivate), IsSendMsg
                    // set, or a non-blank CloudServiceHost. With none of these present, the
                    // feature is enabled.
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(info.EID)
                        || !ObjectUtils.IsNullOrEmptyOrWhiteSpace(info.EID) && info.IsPrivate
                        || info.IsSendMsg
                        || !ObjectUtils.IsNullOrEmptyOrWhiteSpace(info.CloudServiceHost))
                    {
                        isNeedInit = false;
                    }
                    #region 获取基础平台参数设置 对应处理业务单据消息同步协同功能
                    //基础平台参数设置
                    newBasePlatform["FStartCollaborativeCloud"] = isNeedInit;
                    // A failed save is only logged, with every validation message on its own line.
                    // The menu update and the marker write still proceed.
                    IOperationResult result = SystemParameterServiceHelper.Save(ctx, "BD_BasePlatform", newBasePlatform, 0, 0);
                    if (!result.IsSuccess)
                    {
                        string msg = string.Empty;
                        foreach (ValidationErrorInfo validationError in result.ValidationErrors)
                        {
                            msg += string.Format("{0}{1}", validationError.Message, Environment.NewLine);
                        }
                        LoggerWithContext.Info(this.Context, "BOS", string.Format("the CollaborativeCloudConfigInstaller save error：{0}", msg));
                    }
                    #endregion

                    this.UpdateMenuInfo(ctx, isNeedInit);

                    if (isNeedInit)
                    {
                        YunZhiJiaServiceHelper.InitBillConfigMsgList(ctx);
                    }
                }

                // Written on every run that reaches this point, whichever branch ran, so later
                // runs skip the existing-parameter branch.
                UserParamterServiceHelper.Save(ctx, "-1", -1, "true", "CollaborativeCloudConfigInstaller");


            }
            catch (Exception ex)
            {
                LoggerWithContext.Info(this.Context, "BOS", string.Format("the CollaborativeCloudConfigInstaller is error：{0}", ex.Message));
            }
            LoggerWithContext.Info(this.Context, "BOS", "the CollaborativeCloudConfigInstaller is end");
        }

        /// <summary>
        /// 初始化系统参数
        /// </summary>
        /// <param name="ctx"></param>
        private void InitSysParam(Context ctx)
        {
            try
            {
                //插入一条数据到T_BAS_SYSPARAMETER;T_SYS_USERPARAMETER表
                string FID = Guid.NewGuid().ToString();
                // The stored parameter XML holds three settings, and FStartCollaborativeCloud True
                // matches the isNeedInit default. A single row is inserted into
                // T_BAS_SYSPARAMETER, keyed by a new GUID with org and account book 0.
                string FPARAMETERS = @"<Kd8de3968cf724ca2>
                                                <FSystemMenuDisplayMode>0</FSystemMenuDisplayMode>
                                                <FMainCosMenuDisModel>1</FMainCosMenuDisModel>
                                                <FStartCollaborativeCloud>True</FStartCollaborativeCloud>
                                        </Kd8de3968cf724ca2>";

                string strSql = @"insert into T_BAS_SYSPARAMETER(FID,FORGID,FACCTBOOKID,FPARAMETEROBJID,FPARAMETERS,FACCTPOLICYID,FCREATORID,FMODIFIERID)
                                                    values(@FID,@FORGID,@FACCTBOOKID,@FPARAMETEROBJID,@FPARAMETERS,@FACCTPOLICYID,@FCREATORID,@FMODIFIERID)";

                List<SqlParam> parameter = new List<SqlParam>();
                parameter.Add(new SqlParam("@FID", KDDbType.String, FID));
                parameter.Add(new SqlParam("@FORGID", KDDbType.Int32, 0));
                parameter.Add(new SqlParam("@FACCTBOOKID", KDDbType.Int32, 0));
                parameter.Add(new SqlParam("@FPARAMETEROBJID", KDDbType.String, "BD_BasePlatform"));
                parameter.Add(new SqlParam("@FPARAMETERS", KDDbType.String, FPARAMETERS));
                parameter.Add(new SqlParam("@FACCTPOLICYID", KDDbType.String, 0));
                parameter.Add(new SqlParam("@FCREATORID", KDDbType.String, 0));
                parameter.Add(new SqlParam("@FMODIFIERID", KDDbType.String, 0));

                DBUtils.Execute(ctx, strSql, parameter);

                LoggerWithContext.Info(this.Context, "BOS", "the CollaborativeCloudConfigInstaller InitSysParam is success");
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so InitData still goes on to UpdateMenuInfo and
                // InitBillConfigMsgList.
                LoggerWithContext.Info(this.Context, "BOS", string.Format("the CollaborativeCloudConfigInstaller InitSysParam is error：{0}", ex.Message));
            }
        }

        private void UpdateMenuInfo(Context ctx, bool isNeedInit)
        {
            //云之家入住提醒
            string addConsoleSubFunc = @"INSERT INTO T_META_CONSOLESUBFUNC(FSUBFUNCID,FNUMBER,FSUBSYSTEMID,FSEQ,FISDEFAULT) VALUES ('5c3be7b69aa162',N'YZJJC',N'YDSZ',0,1) ;";

            string delConsoleSubFunc = @"DELETE T_META_CONSOLESUBFUNC WHERE FSubFuncID='5c3be7b69aa162' ;";

            string addTopClassSub = @"insert into T_META_TOPCLASS(FTOPCLASSID,FSEQ,FVISIBLE,FISDEFAULT,FICON) values('5BADA49A-F83D-437F-A806-D080B95AD16A',5,0,1,'CollaborativeCloud');";

            string delTopClassSub = @"DELETE T_META_TOPCLASS WHERE FTOPCLASSID='5BADA49A-F83D-437F-A806-D080B95AD16A' ;";

            // The two UPDATEs use mirrored values. With isNeedInit true, the first ID list gets
            // FVISIBLE 29, FHTMLSTATUS 1 and FSTATUS 1, and the second list gets 4, 0 and 0. With
            // false, the two sets of values swap.
            string deSqlSignIn = $@"UPDATE T_META_CONSOLEDETAIL SET FVISIBLE = {(isNeedInit ? 29 : 4)}, FHTMLSTATUS = {(isNeedInit ? 1 : 0)}, FSTATUS = {(isNeedInit ? 1 : 0)}  WHERE FDetailFuncId IN (
'635b7d868bc20c','63687c80b00dca','635b7dc78bc210','635b7dab8bc20e','635b7dfb8bc214','635b7de18bc212','635b7e2c8bc218','63689db7b00dcc','635b7e498bc21a','63689e03b00dce','63689e19b00dd0','63689e33b00dd2','635b76c58bc1fa','635b773b8bc1fc','635b77c58bc1fe','635b77fd8bc200','635b78358bc202','635b78668bc204',
'635b789f8bc206','635b79228bc208','635b795f8bc20a','63bccc55f4b922','63bccc8df4b924');";

            string noCollHomeSql = $@"UPDATE T_META_CONSOLEDETAIL SET FVISIBLE = {(isNeedInit ? 4 : 29)}, FHTMLSTATUS = {(isNeedInit ? 0 : 1)}, FSTATUS = {(isNeedInit ? 0 : 1)} WHERE FDetailFuncId IN (
'5c3bf6489aa164','5c3bf6889aa166','5c3bf6be9aa168','5c3c21949aa16a','5c3c21c99aa16c','5c3c21fb9aa16e','5c3c22289aa170','5ba2fe5ae1f600','620cbc7433a5b0','5c3c22a19aa172','5c3c27b09aa174');";

            // Both fixed rows are deleted before either insert, so a rerun never inserts over an
            // existing key. Exactly one row is added back: the top class when enabling, the
            // console sub-function when disabling.
            List<string> listSql = new List<string>();
            listSql.Add(delConsoleSubFunc);
            listSql.Add(delTopClassSub);
            listSql.Add(deSqlSignIn);
            listSql.Add(noCollHomeSql);
            if (isNeedInit)
            {
                listSql.Add(addTopClassSub);
            }
            else
            {
                listSql.Add(addConsoleSubFunc);
            }
            // There is no try block here, so a failing batch propagates to InitData's catch and
            // the completion marker is not saved. After the batch, UpdateFormTypeVersion stamps
            // the configured forms with the current tick count.
            DBUtils.ExecuteBatch(ctx, listSql, 5);

            // 更新适配协同云的表单FormTypeVersion
            CollaborativeCloudServiceHelper.UpdateFormTypeVersion(YzjRelFormIdArr, DateTime.Now.Ticks, this.Context);
        }
    }
}
