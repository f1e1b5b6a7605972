/*
 * Encrypts the storage service configuration held in t_meta_storageservice.fkernelxml during
 * pre-install. All matching rows are first read into a dictionary keyed by fid. The rows are then
 * updated one at a time after the reader is disposed, so no update runs while the reader is open.
 * Only values containing the text ConfigMetadata are encrypted, and other values are left as they
 * are.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Install.Core;
using Kingdee.BOS.Log;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Kingdee.BOS.Install.PlugIn
{
    [Description("加密云存储配置信息")]
    public class EncodeStorageServiceInfoInstaller : AbstractKDInstaller
    {
        public override void OnPreInstall(object s, AbstractKDInstaller e)
        {
            LoggerWithContext.Info(Context, "Instanll PlugIn", $"安装部署时开始加密云存储配置信息，DBId：{Context.DBId}，DataCenterName：{Context.DataCenterName}。");
            LoggerWithContext.Info(Context, "Instanll PlugIn", $"BeginTime:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");
            ExecEncodeStorageServiceInfo();
            LoggerWithContext.Info(Context, "Instanll PlugIn", $"EndTime:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}");
            LoggerWithContext.Info(Context, "Instanll PlugIn", $"安装部署时结束加密云存储配置信息。");
        }

        private void ExecEncodeStorageServiceInfo()
        {
            LoggerWithContext.Info(Context, "Instanll PlugIn", "获取需要加密的云存储配置信息列表。");
            var sql = @"select fid,fkernelxml from t_meta_storageservice where fkernelxml is not null";
            var storageServiceInfoDic = new Dictionary<int, string>();
            using (var dataReader = DBUtils.ExecuteReader(Context, sql))
            {
                while (dataReader.Read())
                {
                    int key = Convert.ToInt32(dataReader[0]);
                    string value = Convert.ToString(dataReader[1]);
                    // Blank values are skipped, and so are values without the exact,
                    // case-sensitive text ConfigMetadata.
                    if (!String.IsNullOrWhiteSpace(value) && value.IndexOf("ConfigMetadata", StringComparison.Ordinal) != -1)
                    {
                        // The result of Encode goes through Object2String so that the dictionary
                        // holds plain strings ready for the string parameter.
                        value = ObjectUtils.Object2String(EncryptDecryptUtil.Encode(value));
                        // Assigning through the indexer means a repeated fid keeps only its last
                        // value instead of throwing.
                        storageServiceInfoDic[key] = value;
                    }
                }
            }

            LoggerWithContext.Info(Context, "Instanll PlugIn", $"共有{storageServiceInfoDic.Count}条云存储配置信息需要加密。");
            foreach (var item in storageServiceInfoDic)
            {
                LoggerWithContext.Info(Context, "Instanll PlugIn", $"开始加密云存储配置信息，FID：{item.Key}");
                // The encoded text is wrapped in an element; for example, abc is stored as
                // <xml>abc</xml>.
                var kernelxml = $"<xml>{item.Value}</xml>";
                // Both values travel as parameters, so the encoded text needs no escaping inside
                // the SQL.
                sql = " update t_meta_storageservice set fkernelxml=@FKERNELXML where FID=@FID";
                List<SqlParam> parameter = new List<SqlParam>();
                parameter.Add(new SqlParam("@FKERNELXML", KDDbType.String, kernelxml));
                parameter.Add(new SqlParam("@FID", KDDbType.Int32, item.Key));
                DBUtils.Execute(Context, sql, parameter);
            }
        }
    }
}
