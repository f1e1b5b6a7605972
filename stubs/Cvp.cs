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
    /// Settings are kept in T_BOS_CVPSETTING, field relations in T_BOS_CVPRELATION.
    /// </summary>
    public static class CvpServiceHelper
    {
        public static bool IsCvpSettingExists(Context ctx, string cvpId)
        {
            return DBUtils.ExecuteDynamicObject(ctx, "SELECT 1 FROM T_BOS_CVPSETTING WHERE FID = @FID",
                null, null, System.Data.CommandType.Text, new SqlParam("@FID", KDDbType.String, cvpId)).Count > 0;
        }

        /// <summary>
        /// True where it created the setting, false where it was there.
        /// </summary>
        public static bool CreateCvpSetting(Context ctx, CvpCreateSetting setting)
        {
            return DBUtils.Execute(ctx, "INSERT INTO T_BOS_CVPSETTING (FID, FNAME) SELECT @FID, @FNAME WHERE NOT EXISTS (SELECT 1 FROM T_BOS_CVPSETTING WHERE FID = @FID)",
                new SqlParam("@FID", KDDbType.String, setting.Id), new SqlParam("@FNAME", KDDbType.String, setting.Name)) > 0;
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
            var related = DBUtils.ExecuteDynamicObject(ctx, "SELECT FFIELDKEY FROM T_BOS_CVPRELATION").Select(row => ObjectUtils.GetString(row["FFIELDKEY"]));
            return new CvpTableRelation { FieldItems = fieldKeys.Where(key => related.Contains(key, StringComparer.OrdinalIgnoreCase)).ToList() };
        }

        public static string EnCvp(Context ctx, string cvpId, string value)
        {
            if (!IsCvpSettingExists(ctx, cvpId))
            {
                throw new InvalidOperationException($"CVP setting {cvpId} does not exist");
            }
            return new AESEncryptor(cvpId).Encrypt(Encoding.UTF8.GetBytes(value)).ToBase64();
        }

        /// <summary>
        /// Relates each field key that is not related yet to the setting (own).
        /// </summary>
        internal static void Relate(Context ctx, string cvpId, IEnumerable<string> fieldKeys)
        {
            DBUtils.ExecuteBatch(ctx, fieldKeys.Select(key => new SqlObject(
                "INSERT INTO T_BOS_CVPRELATION (FFIELDKEY, FCVPID) SELECT @FFIELDKEY, @FCVPID WHERE NOT EXISTS (SELECT 1 FROM T_BOS_CVPRELATION WHERE UPPER(FFIELDKEY) = UPPER(@FFIELDKEY))",
                new List<SqlParam> { new SqlParam("@FFIELDKEY", KDDbType.String, key), new SqlParam("@FCVPID", KDDbType.String, cvpId) })).ToList());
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
    /// The base key is the one row of T_BAS_BASESECRETKEY.
    /// </summary>
    public static class PublicAccountServiceHelper
    {
        public static bool QueryOrCreateBaseSecretKey(Context ctx)
        {
            DBUtils.Execute(ctx, "INSERT INTO T_BAS_BASESECRETKEY (FKEY) SELECT @FKEY WHERE NOT EXISTS (SELECT 1 FROM T_BAS_BASESECRETKEY)",
                new SqlParam("@FKEY", KDDbType.String, Guid.NewGuid().ToString("N")));
            return true;
        }

        public static int EncryptAccountKey(Context ctx)
        {
            return EncryptColumn(ctx, "T_BAS_PUBLICACCOUNT", "FACCOUNTKEY");
        }

        /// <summary>
        /// Encrypts with the base key each non-empty value of the column not encrypted yet, marks it
        /// FISENCRYPTED '1'; gives the count (own).
        /// </summary>
        internal static int EncryptColumn(Context ctx, string tableName, string columnName)
        {
            var encryptor = new AESEncryptor(DBUtils.ExecuteScalar<string>(ctx, "SELECT FKEY FROM T_BAS_BASESECRETKEY"));
            var rows = DBUtils.ExecuteDynamicObject(ctx, $"SELECT FID, {columnName} FROM {tableName} WHERE {columnName} <> '' AND FISENCRYPTED = '0'");
            DBUtils.ExecuteBatch(ctx, rows.Select(row => new SqlObject($"UPDATE {tableName} SET {columnName} = @VALUE, FISENCRYPTED = '1' WHERE FID = @FID", new List<SqlParam>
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
