// Stand-in for the installer host: its field encryption settings (CVP) and stored secrets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Cvp;
using Kingdee.BOS.Security;
using Kingdee.BOS.ServiceHelper.CvpManage;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Core.Cvp
{
    public class CvpInitPara
    {
        public string FormId { get; set; }

        public List<string> FieldKeys { get; set; }

        public string CvpId { get; set; }
    }

    public class CvpInitResult
    {
        public bool Success { get; set; }

        public string Message { get; set; }
    }

    public class CvpTableRelation
    {
        public List<string> FieldItems { get; set; }
    }

    public class CvpCreateSetting
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public bool EnableIV { get; set; }

        public bool IsSysPreSet { get; set; }

        public bool IsVisible { get; set; }
    }
}

namespace Kingdee.BOS.ServiceHelper.CvpManage
{
    /// <summary>
    /// Settings and field relations are kept in memory, for each DBId.
    /// </summary>
    public static class CvpServiceHelper
    {
        private static readonly Dictionary<string, Dictionary<string, CvpCreateSetting>> settings = new Dictionary<string, Dictionary<string, CvpCreateSetting>>();
        private static readonly Dictionary<string, Dictionary<string, string>> relations = new Dictionary<string, Dictionary<string, string>>();

        public static bool IsCvpSettingExists(Context ctx, string cvpId)
        {
            return Of(settings, ctx).ContainsKey(cvpId);
        }

        /// <summary>
        /// True where it created the setting, false where it was there.
        /// </summary>
        public static bool CreateCvpSetting(Context ctx, CvpCreateSetting setting)
        {
            return Of(settings, ctx).TryAdd(setting.Id, setting);
        }

        /// <summary>
        /// Succeeds only where T_BOS_CVPWHITELIST holds an enabled row for the form and each field key;
        /// then relates each key to the setting CvpId, created where missing.
        /// </summary>
        public static CvpInitResult InitCvpInfoAndHisDatas(Context ctx, CvpInitPara para)
        {
            var whiteList = DBUtils.ExecuteDynamicObject(ctx, "SELECT FFIELDKEY FROM T_BOS_CVPWHITELIST WHERE FOBJECTTYPEID = @FOBJECTTYPEID AND FISENABLE = '1'",
                null, null, System.Data.CommandType.Text, new SqlParam("@FOBJECTTYPEID", KDDbType.String, para.FormId))
                .Select(row => ObjectUtils.GetString(row["FFIELDKEY"]));
            var missing = para.FieldKeys.Where(key => !whiteList.Contains(key, StringComparer.OrdinalIgnoreCase)).ToList();
            if (missing.Count > 0)
            {
                return new CvpInitResult { Success = false, Message = $"{para.FormId} has no enabled white-list row for {string.Join(",", missing)}" };
            }
            CreateCvpSetting(ctx, new CvpCreateSetting { Id = para.CvpId, Name = para.CvpId });
            Relate(ctx, para.CvpId, para.FieldKeys);
            return new CvpInitResult { Success = true, Message = "" };
        }

        /// <summary>
        /// FieldItems are those of the keys that are related to a setting.
        /// </summary>
        public static CvpTableRelation GetCvpRelationFieldsTable(Context ctx, string tableName, List<string> fieldKeys)
        {
            return new CvpTableRelation { FieldItems = fieldKeys.Where(Of(relations, ctx).ContainsKey).ToList() };
        }

        public static string EnCvp(Context ctx, string cvpId, string value)
        {
            if (!IsCvpSettingExists(ctx, cvpId))
            {
                throw new InvalidOperationException($"CVP setting {cvpId} does not exist");
            }
            return new AESEncryptor(cvpId).Encrypt(Encoding.UTF8.GetBytes(value)).ToBase64();
        }

        /// <summary>(own)</summary>
        internal static void Relate(Context ctx, string cvpId, IEnumerable<string> fieldKeys)
        {
            foreach (var key in fieldKeys)
            {
                Of(relations, ctx)[key] = cvpId;
            }
        }

        private static Dictionary<string, T> Of<T>(Dictionary<string, Dictionary<string, T>> store, Context ctx)
        {
            if (!store.TryGetValue(ctx.DBId, out var items))
            {
                store[ctx.DBId] = items = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            }
            return items;
        }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class ThirdPartySystemServiceHelper
    {
        public static void SaveSysParamter(Context ctx, CvpCreateSetting setting, string formId, List<string> keys)
        {
            CvpServiceHelper.CreateCvpSetting(ctx, setting);
            CvpServiceHelper.Relate(ctx, setting.Id, keys);
        }
    }

    /// <summary>
    /// The base key is kept in memory, for each DBId.
    /// </summary>
    public static class PublicAccountServiceHelper
    {
        private static readonly Dictionary<string, string> baseKeys = new Dictionary<string, string>();

        public static bool QueryOrCreateBaseSecretKey(Context ctx)
        {
            baseKeys.TryAdd(ctx.DBId, Guid.NewGuid().ToString("N"));
            return true;
        }

        public static int EncryptAccountKey(Context ctx)
        {
            return EncryptColumn(ctx, "T_BAS_PUBLICACCOUNT", "FACCOUNTKEY");
        }

        /// <summary>
        /// Encrypts each non-empty value of the column with the base key; gives the count (own).
        /// </summary>
        internal static int EncryptColumn(Context ctx, string tableName, string columnName)
        {
            var encryptor = new AESEncryptor(baseKeys[ctx.DBId]);
            var rows = DBUtils.ExecuteDynamicObject(ctx, $"SELECT FID, {columnName} FROM {tableName} WHERE {columnName} <> ''");
            DBUtils.ExecuteBatch(ctx, rows.Select(row => new SqlObject($"UPDATE {tableName} SET {columnName} = @VALUE WHERE FID = @FID", new List<SqlParam>
            {
                new SqlParam("@VALUE", KDDbType.String, encryptor.Encrypt(Encoding.UTF8.GetBytes(ObjectUtils.GetString(row[columnName]))).ToBase64()),
                new SqlParam("@FID", KDDbType.Int32, row["FID"])
            })).ToList());
            return rows.Count;
        }
    }
}

namespace Kingdee.BOS.ServiceHelper.YunZhiJia
{
    public static class YunZhiJiaAccessServiceHelper
    {
        public static int EncryptAppSecret(Context ctx)
        {
            return PublicAccountServiceHelper.EncryptColumn(ctx, "T_BAS_LIGHTAPP", "FAPPSECRET");
        }
    }
}
