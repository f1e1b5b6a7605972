/*
 * Before installation, ensures a base secret key exists, then encrypts stored public-account keys
 * and app secrets, logging start and end times and each step's row count. Any exception is logged
 * rather than rethrown, so installation proceeds even when encryption fails.
 */
using System;
using Kingdee.BOS;
using Kingdee.BOS.Log;
using Kingdee.BOS.Install.Core;

namespace Kingdee.BOS.Install.PlugIn
{
    public class YunZhiJiaSecretKeyEncryptStorageInstaller: AbstractKDInstaller
    {
        public override void OnPreInstall(object s, AbstractKDInstaller e)
        {
            // The base step runs outside the try, so its exceptions are not caught here.
            base.OnPreInstall(s, e);
            try
            {
                LoggerWithContext.Info(this.Context, "BAS PlugIn", string.Format("云之家秘钥加密存储（云之家公共号、云之家轻应用），DBId：{0}，DataCenterName：{1}。", this.Context.DBId, this.Context.DataCenterName));
                LoggerWithContext.Info(this.Context, "BAS PlugIn", string.Format("BeginTime:{0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")));
                this.Encrypt();
                LoggerWithContext.Info(this.Context, "BAS PlugIn", string.Format("EndTime:{0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")));
                LoggerWithContext.Info(this.Context, "BAS PlugIn", "云之家秘钥加密存储（云之家公共号、云之家轻应用）。");
            }
            catch (Exception ex)
            {
                LoggerWithContext.Error(this.Context, "BAS", "YunZhiJiaSecretKeyEncryptStorageInstaller", ex);
            }
        }

        private void Encrypt()
        {
            // Both encryption steps need this key; if it cannot be found or created, they are
            // skipped and only an error is logged.
            var isSuccess = Kingdee.BOS.ServiceHelper.PublicAccountServiceHelper.QueryOrCreateBaseSecretKey(this.Context);
            if (!isSuccess)
            {
                LoggerWithContext.Error(this.Context, "BAS", "YunZhiJiaSecretKeyEncryptStorageInstaller加密秘钥创建失败", (Exception)null);
                return;
            }
            // A throw here skips the app-secret step and is caught in OnPreInstall.
            var accountUpdateNum = Kingdee.BOS.ServiceHelper.PublicAccountServiceHelper.EncryptAccountKey(this.Context);
            LoggerWithContext.Info(this.Context, "BAS", "云之家公共号加密行数:" + accountUpdateNum);
            var appUpdateNum = Kingdee.BOS.ServiceHelper.YunZhiJia.YunZhiJiaAccessServiceHelper.EncryptAppSecret(this.Context);
            LoggerWithContext.Info(this.Context, "BAS", "云之家轻应用加密行数:" + appUpdateNum);
        }
    }
}
