/*
 * Before install, on any database other than the management center database, this resets six
 * attachment permission items. It spreads them to places where the reference item
 * e48e2e1e5eb94f058306a5e88a8019ed is already present. Each Exec method builds an ordered
 * statement list and runs it as one batch. The batch deletes and reinserts the item row and its
 * locale 2052 name row, then adds a permission object entry for each object that has the reference
 * item but lacks the new one. In all methods except the local online view one, it also copies the
 * reference item's functional permission entries to the new item. Delete-then-insert and the NOT
 * IN filters let a rerun proceed without duplicating rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Install.Core;
using Kingdee.BOS.Log;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Install.PlugIn
{
    /// <summary>
    /// 附件相关权限
    /// </summary>
    [Description("附件相关权限预插。")]
    public class AttachmentPermissionInstaller : AbstractKDInstaller
    {
        /// <summary>
        /// 安装前执行的过程
        /// </summary>
        /// <param name="s">事件的源</param>
        /// <param name="e">事件参数</param>
        public override void OnPreInstall(object s, AbstractKDInstaller e)
        {
            LoggerWithContext.Info(base.Context, "Instanll PlugIn", $"对附件相关权限项进行预插，DBId：{base.Context.DBId}，DataCenterName：{base.Context.DataCenterName}。");
            LoggerWithContext.Info(base.Context, "Instanll PlugIn", string.Format("BeginTime:{0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")));

            // Management center databases are skipped entirely; only the log lines run there.
            if (base.Context.DatabaseCategory == Context.DataBaseCategory.AdminDatabase)
            {
                LoggerWithContext.Info(base.Context, "Instanll PlugIn", $"当前数据库类型为管理中心库，无需执行附件相关权限项预插。");
            }
            else
            {
                // Each method touches only its own item ID, and nothing here catches an exception,
                // so a failure in one leaves OnPreInstall before the later calls run.
                ExecAttachmentDeletePermission();
                ExecAttachmentModifyPermission();
                ExecAttachmentUploadPermission();
                ExecAttachmentOnlineViewLocalPermission();

                //权限合并
                ExecAttachmentDownloadPermission();
                // Download and online view run last, at FSEQ 154 and 155, and unlike the earlier
                // items their item rows carry a description text instead of a blank.
                ExecAttachmentOnlineViewPermission();
            }
            LoggerWithContext.Info(base.Context, "Instanll PlugIn", string.Format("EndTime:{0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")));
            LoggerWithContext.Info(base.Context, "Instanll PlugIn", $"附件相关权限项预插结束。");
        }

        /// <summary>
        /// Resets the delete item and grants it beside the reference item; FSEQ 100 and group 'a'
        /// match the modify item.
        /// </summary>
        private void ExecAttachmentDeletePermission ()
        {
            var sqlList = new List<string>();
            // Deleting first lets the insert run on every install and restores the preset values
            // even if the row was edited.
            sqlList.Add("DELETE T_SEC_PermissionItem WHERE FItemId = '5f5c7f803026e2';");
            sqlList.Add("INSERT INTO T_SEC_PermissionItem(FITEMID,FFORBIDSTATUS,FNUMBER,FDESCRIPTION,FSEQ,FGROUP,FISSYSPRESET) VALUES ('5f5c7f803026e2','A',N'BOS_FILEDELETE',N' ',100,'a','1');");
            // Only the 2052 locale row is replaced; name rows in other locales are left untouched.
            sqlList.Add("DELETE T_SEC_PermissionItem_L WHERE FItemId = '5f5c7f803026e2' and Flocaleid = 2052;");
            sqlList.Add("INSERT INTO T_SEC_PermissionItem_L(FPKID,FITEMID,FLOCALEID,FNAME,FDESCRIPTION) VALUES ('5f5c7f803026e3','5f5c7f803026e2',2052,N'附件删除',N'附件删除');");
            // Adds one entry with a fresh NEWID() per permission object that holds the reference
            // item and lacks this item, so objects without the reference item never get it.
            sqlList.Add(@"INSERT INTO T_SEC_PERMISSIONOBJECTENTRY(FITEMID,FENTRYID,FPERMISSIONITEMID)
  SELECT FITEMID,NEWID(),'5f5c7f803026e2' FROM T_SEC_PERMISSIONOBJECT
  WHERE FITEMID NOT IN (SELECT FITEMID FROM T_SEC_PERMISSIONOBJECTENTRY WHERE FPERMISSIONITEMID = '5f5c7f803026e2')
    AND FITEMID IN (SELECT FITEMID FROM T_SEC_PERMISSIONOBJECTENTRY WHERE FPERMISSIONITEMID = 'e48e2e1e5eb94f058306a5e88a8019ed');");
            // Copies FPERMISSIONSTATUS and FDATARULE from each reference item entry, so every
            // FITEMID that had the reference item gets this item with the same status and data
            // rule. The NOT IN filter skips FITEMIDs that already have it.
            sqlList.Add(@"INSERT INTO T_SEC_FUNCPERMISSIONENTRY(FITEMID,FENTRYID,FPERMISSIONITEMID,FPERMISSIONSTATUS,FDATARULE)
  SELECT FITEMID,NEWID(),'5f5c7f803026e2',FPERMISSIONSTATUS,FDATARULE FROM T_SEC_FUNCPERMISSIONENTRY 
  WHERE FPERMISSIONITEMID = 'e48e2e1e5eb94f058306a5e88a8019ed' 
    AND FITEMID NOT IN (SELECT FITEMID FROM T_SEC_FUNCPERMISSIONENTRY WHERE FPERMISSIONITEMID = '5f5c7f803026e2');");


            // The list order is the execution order: moving an insert ahead of its delete would
            // remove the row just added.
            DBUtils.ExecuteBatch(base.Context, sqlList, sqlList.Count);
            LoggerWithContext.Info(base.Context, "Instanll PlugIn", $"附件删除权限项预插执行完成。");
        }

        /// <summary>
        /// Follows the same steps as the delete item, for the modify item's ID.
        /// </summary>
        private void ExecAttachmentModifyPermission()
        {
            var sqlList = new List<string>();
            // A rerun replaces this row, so manual changes to it do not survive the install.
            sqlList.Add("DELETE T_SEC_PermissionItem WHERE FItemId = '5f5c7f6f3026e0';");
            sqlList.Add("INSERT INTO T_SEC_PermissionItem(FITEMID,FFORBIDSTATUS,FNUMBER,FDESCRIPTION,FSEQ,FGROUP,FISSYSPRESET) VALUES ('5f5c7f6f3026e0','A',N'BOS_FILEEDIT',N' ',100,'a','1');");
            sqlList.Add("DELETE T_SEC_PermissionItem_L WHERE FItemId = '5f5c7f6f3026e0' and Flocaleid = 2052;");
            sqlList.Add("INSERT INTO T_SEC_PermissionItem_L(FPKID,FITEMID,FLOCALEID,FNAME,FDESCRIPTION) VALUES ('5f5c7f6f3026e1','5f5c7f6f3026e0',2052,N'附件修改',N'附件修改');");
            sqlList.Add(@"INSERT INTO T_SEC_PERMISSIONOBJECTENTRY(FITEMID,FENTRYID,FPERMISSIONITEMID)
  SELECT FITEMID,NEWID(),'5f5c7f6f3026e0' FROM T_SEC_PERMISSIONOBJECT
  WHERE FITEMID NOT IN (SELECT FITEMID FROM T_SEC_PERMISSIONOBJECTENTRY WHERE FPERMISSIONITEMID = '5f5c7f6f3026e0')
    AND FITEMID IN (SELECT FITEMID FROM T_SEC_PERMISSIONOBJECTENTRY WHERE FPERMISSIONITEMID = 'e48e2e1e5eb94f058306a5e88a8019ed');");
            // Grants follow the reference item: an FITEMID whose reference entry has a given
            // status receives the modify item with that same status.
            sqlList.Add(@"INSERT INTO T_SEC_FUNCPERMISSIONENTRY(FITEMID,FENTRYID,FPERMISSIONITEMID,FPERMISSIONSTATUS,FDATARULE)
  SELECT FITEMID,NEWID(),'5f5c7f6f3026e0',FPERMISSIONSTATUS,FDATARULE FROM T_SEC_FUNCPERMISSIONENTRY 
  WHERE FPERMISSIONITEMID = 'e48e2e1e5eb94f058306a5e88a8019ed' 
    AND FITEMID NOT IN (SELECT FITEMID FROM T_SEC_FUNCPERMISSIONENTRY WHERE FPERMISSIONITEMID = '5f5c7f6f3026e0');");


            DBUtils.ExecuteBatch(base.Context, sqlList, sqlList.Count);
            LoggerWithContext.Info(base.Context, "Instanll PlugIn", $"附件修改权限项预插执行完成。");
        }

        /// <summary>
        /// The upload item is placed at FSEQ 151 in group '4', the group the later items also use.
        /// </summary>
        private void ExecAttachmentUploadPermission()
        {
            var sqlList = new List<string>();
            sqlList.Add("DELETE T_SEC_PermissionItem WHERE FItemId = 'fc118492fd6945bba5d6b9aad1532828';");
            sqlList.Add("INSERT INTO T_SEC_PermissionItem(FITEMID,FFORBIDSTATUS,FNUMBER,FDESCRIPTION,FSEQ,FGROUP,FISSYSPRESET) VALUES ('fc118492fd6945bba5d6b9aad1532828','A',N'BOS_UPLOAD',N' ',151,'4','1');");
            sqlList.Add("DELETE T_SEC_PermissionItem_L WHERE FItemId = 'fc118492fd6945bba5d6b9aad1532828' and Flocaleid = 2052;");
            sqlList.Add("INSERT INTO T_SEC_PermissionItem_L(FPKID,FITEMID,FLOCALEID,FNAME,FDESCRIPTION) VALUES ('cd3593284ddf4494ac8b3caa541463bf','fc118492fd6945bba5d6b9aad1532828',2052,N'附件上传',N' ');");
            // Permission objects that lack the reference item are not touched, so the upload item
            // appears only where the reference item already is.
            sqlList.Add(@"INSERT INTO T_SEC_PERMISSIONOBJECTENTRY(FITEMID,FENTRYID,FPERMISSIONITEMID)
  SELECT FITEMID,NEWID(),'fc118492fd6945bba5d6b9aad1532828' FROM T_SEC_PERMISSIONOBJECT
  WHERE FITEMID NOT IN (SELECT FITEMID FROM T_SEC_PERMISSIONOBJECTENTRY WHERE FPERMISSIONITEMID = 'fc118492fd6945bba5d6b9aad1532828')
    AND FITEMID IN (SELECT FITEMID FROM T_SEC_PERMISSIONOBJECTENTRY WHERE FPERMISSIONITEMID = 'e48e2e1e5eb94f058306a5e88a8019ed');");
            sqlList.Add(@"INSERT INTO T_SEC_FUNCPERMISSIONENTRY(FITEMID,FENTRYID,FPERMISSIONITEMID,FPERMISSIONSTATUS,FDATARULE)
  SELECT FITEMID,NEWID(),'fc118492fd6945bba5d6b9aad1532828',FPERMISSIONSTATUS,FDATARULE FROM T_SEC_FUNCPERMISSIONENTRY 
  WHERE FPERMISSIONITEMID = 'e48e2e1e5eb94f058306a5e88a8019ed' 
    AND FITEMID NOT IN (SELECT FITEMID FROM T_SEC_FUNCPERMISSIONENTRY WHERE FPERMISSIONITEMID = 'fc118492fd6945bba5d6b9aad1532828');");


            // The completion line is logged only after the batch returns.
            DBUtils.ExecuteBatch(base.Context, sqlList, sqlList.Count);
            LoggerWithContext.Info(base.Context, "Instanll PlugIn", $"附件上传权限项预插执行完成。");
        }



        /// <summary>
        /// Unlike the others, the local online view item adds only permission object entries and no
        /// functional permission entries, so no FITEMID in T_SEC_FUNCPERMISSIONENTRY receives it
        /// here.
        /// </summary>
        private void ExecAttachmentOnlineViewLocalPermission()
        {
            var sqlList = new List<string>();
            sqlList.Add("DELETE T_SEC_PERMISSIONITEM WHERE  FITEMID='6253944b528c64' ;");
            sqlList.Add("INSERT INTO T_SEC_PERMISSIONITEM(FITEMID,FFORBIDSTATUS,FNUMBER,FDESCRIPTION,FSEQ,FGROUP,FISSYSPRESET) VALUES ('6253944b528c64','A',N'BOS_FILEONLINEVIEWLOCAL',N' ',100,'4','1') ;");
            sqlList.Add("DELETE T_SEC_PERMISSIONITEM_L WHERE  FITEMID='6253944b528c64' AND FLOCALEID=2052 ;");
            sqlList.Add("INSERT INTO T_SEC_PERMISSIONITEM_L(FPKID,FITEMID,FLOCALEID,FNAME,FDESCRIPTION) VALUES ('6253944c528c65','6253944b528c64',2052,N'在线预览（本地文件服务）',N' ') ;");
            // This uses the same NOT IN guard as the other items, so the statement adds nothing on
            // a rerun.
            sqlList.Add(@"INSERT INTO T_SEC_PERMISSIONOBJECTENTRY(FITEMID,FENTRYID,FPERMISSIONITEMID)
  SELECT FITEMID,NEWID(),'6253944b528c64' FROM T_SEC_PERMISSIONOBJECT
  WHERE FITEMID NOT IN (SELECT FITEMID FROM T_SEC_PERMISSIONOBJECTENTRY WHERE FPERMISSIONITEMID = '6253944b528c64')
    AND FITEMID IN (SELECT FITEMID FROM T_SEC_PERMISSIONOBJECTENTRY WHERE FPERMISSIONITEMID = 'e48e2e1e5eb94f058306a5e88a8019ed');");

            DBUtils.ExecuteBatch(base.Context, sqlList, sqlList.Count);
            LoggerWithContext.Info(base.Context, "Instanll PlugIn", $"附件在线预览（本地文件服务）权限项预插执行完成。");
        }

        /// <summary>
        /// The download item sits at FSEQ 154; its locale row stores a null description where the
        /// earlier items used a blank.
        /// </summary>
        private void ExecAttachmentDownloadPermission()
        {
            var sqlList = new List<string>();
            sqlList.Add("DELETE T_SEC_PERMISSIONITEM WHERE  FITEMID='545c2a34761373' ;");
            sqlList.Add("INSERT INTO T_SEC_PERMISSIONITEM(FITEMID,FFORBIDSTATUS,FNUMBER,FDESCRIPTION,FSEQ,FGROUP,FISSYSPRESET) VALUES ('545c2a34761373','A',N'BOS_FILEDOWNLOAD',N'附件下载',154,'4','1') ;");
            sqlList.Add("DELETE T_SEC_PERMISSIONITEM_L WHERE  FITEMID='545c2a34761373' AND FLOCALEID=2052 ;");
            sqlList.Add("INSERT INTO T_SEC_PERMISSIONITEM_L(FPKID,FITEMID,FLOCALEID,FNAME,FDESCRIPTION) VALUES ('545c2a34761374','545c2a34761373',2052,N'附件下载',null) ;");
            sqlList.Add(@"INSERT INTO T_SEC_PERMISSIONOBJECTENTRY(FITEMID,FENTRYID,FPERMISSIONITEMID)
  SELECT FITEMID,NEWID(),'545c2a34761373' FROM T_SEC_PERMISSIONOBJECT
  WHERE FITEMID NOT IN (SELECT FITEMID FROM T_SEC_PERMISSIONOBJECTENTRY WHERE FPERMISSIONITEMID = '545c2a34761373')
    AND FITEMID IN (SELECT FITEMID FROM T_SEC_PERMISSIONOBJECTENTRY WHERE FPERMISSIONITEMID = 'e48e2e1e5eb94f058306a5e88a8019ed');");
            // Mirrors the reference item's status and data rule for each FITEMID, as with the
            // delete item.
            sqlList.Add(@"INSERT INTO T_SEC_FUNCPERMISSIONENTRY(FITEMID,FENTRYID,FPERMISSIONITEMID,FPERMISSIONSTATUS,FDATARULE)
  SELECT FITEMID,NEWID(),'545c2a34761373',FPERMISSIONSTATUS,FDATARULE FROM T_SEC_FUNCPERMISSIONENTRY 
  WHERE FPERMISSIONITEMID = 'e48e2e1e5eb94f058306a5e88a8019ed' 
    AND FITEMID NOT IN (SELECT FITEMID FROM T_SEC_FUNCPERMISSIONENTRY WHERE FPERMISSIONITEMID = '545c2a34761373');");


            DBUtils.ExecuteBatch(base.Context, sqlList, sqlList.Count);
            LoggerWithContext.Info(base.Context, "Instanll PlugIn", $"附件下载权限项预插执行完成。");
        }

        /// <summary>
        /// The online view item, at FSEQ 155, is the last one reset, and it follows the same
        /// six-statement pattern as download.
        /// </summary>
        private void ExecAttachmentOnlineViewPermission()
        {
            var sqlList = new List<string>();
            sqlList.Add("DELETE T_SEC_PERMISSIONITEM WHERE  FITEMID='545c2a67761375' ;");
            sqlList.Add("INSERT INTO T_SEC_PERMISSIONITEM(FITEMID,FFORBIDSTATUS,FNUMBER,FDESCRIPTION,FSEQ,FGROUP,FISSYSPRESET) VALUES ('545c2a67761375','A',N'BOS_FILEONLINEVIEW',N'在线预览',155,'4','1') ;");
            sqlList.Add("DELETE T_SEC_PERMISSIONITEM_L WHERE  FITEMID='545c2a67761375' AND FLOCALEID=2052 ;");
            sqlList.Add("INSERT INTO T_SEC_PERMISSIONITEM_L(FPKID,FITEMID,FLOCALEID,FNAME,FDESCRIPTION) VALUES ('545c2a67761376','545c2a67761375',2052,N'在线预览',null) ;");
            sqlList.Add(@"INSERT INTO T_SEC_PERMISSIONOBJECTENTRY(FITEMID,FENTRYID,FPERMISSIONITEMID)
  SELECT FITEMID,NEWID(),'545c2a67761375' FROM T_SEC_PERMISSIONOBJECT
  WHERE FITEMID NOT IN (SELECT FITEMID FROM T_SEC_PERMISSIONOBJECTENTRY WHERE FPERMISSIONITEMID = '545c2a67761375')
    AND FITEMID IN (SELECT FITEMID FROM T_SEC_PERMISSIONOBJECTENTRY WHERE FPERMISSIONITEMID = 'e48e2e1e5eb94f058306a5e88a8019ed');");
            // The functional copy is the last statement, so it runs after the item row it refers
            // to has been reinserted.
            sqlList.Add(@"INSERT INTO T_SEC_FUNCPERMISSIONENTRY(FITEMID,FENTRYID,FPERMISSIONITEMID,FPERMISSIONSTATUS,FDATARULE)
  SELECT FITEMID,NEWID(),'545c2a67761375',FPERMISSIONSTATUS,FDATARULE FROM T_SEC_FUNCPERMISSIONENTRY 
  WHERE FPERMISSIONITEMID = 'e48e2e1e5eb94f058306a5e88a8019ed' 
    AND FITEMID NOT IN (SELECT FITEMID FROM T_SEC_FUNCPERMISSIONENTRY WHERE FPERMISSIONITEMID = '545c2a67761375');");


            // Completion is logged per item, so the log shows which of the six items finished
            // before any failure.
            DBUtils.ExecuteBatch(base.Context, sqlList, sqlList.Count);
            LoggerWithContext.Info(base.Context, "Instanll PlugIn", $"附件在线预览权限项预插执行完成。");
        }
    }
}
