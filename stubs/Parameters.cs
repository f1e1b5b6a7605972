// Stand-in for the installer host: system and user parameters, and its settings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Serialization;

namespace Kingdee.BOS.Core.DynamicForm
{
    public interface IOperationResult
    {
        bool IsSuccess { get; }

        List<ValidationErrorInfo> ValidationErrors { get; }
    }

    /// <summary>(own)</summary>
    public class OperationResult : IOperationResult
    {
        public bool IsSuccess => ValidationErrors.Count == 0;

        public List<ValidationErrorInfo> ValidationErrors { get; } = new List<ValidationErrorInfo>();
    }
}

namespace Kingdee.BOS.Core.Validation
{
    public class ValidationErrorInfo
    {
        public string Message { get; set; }
    }
}

namespace Kingdee.BOS.Core
{
    public class KDConfiguration
    {
        public static KDConfiguration Current { get; } = new KDConfiguration();

        public string YzjRelFormIds => Environment.GetEnvironmentVariable("YzjRelFormIds") ?? "";
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class DataCenterService
    {
        public static bool IsDeployAsPublicCloud(Context ctx)
        {
            return bool.TryParse(Environment.GetEnvironmentVariable("IsDeployAsPublicCloud"), out var isPublic) && isPublic;
        }
    }

    public static class DBServiceHelper
    {
        public static int Execute(Context ctx, string sql)
        {
            return DBUtils.Execute(ctx, sql);
        }
    }

    /// <summary>
    /// A form's parameters are the child elements of FPARAMETERS in its T_BAS_SYSPARAMETER row.
    /// </summary>
    public static class SystemParameterServiceHelper
    {
        private const string RowFilter = " WHERE FPARAMETEROBJID = @FPARAMETEROBJID AND FORGID = @FORGID AND FACCTBOOKID = @FACCTBOOKID";

        public static DynamicObject Load(Context ctx, long orgId, long acctBookId, string formId, long acctPolicyId, bool isFromCache)
        {
            var parameters = LoadParameters(ctx, formId, orgId, acctBookId);
            return parameters == null ? null : (DynamicObject)new DynamicObjectDcxmlBinder(null).Read(parameters);
        }

        public static IOperationResult Save(Context ctx, string formId, DynamicObject parameter, long orgId, long acctBookId, long acctPolicyId = 0)
        {
            var result = new OperationResult();
            var parameters = LoadParameters(ctx, formId, orgId, acctBookId);
            if (parameters == null)
            {
                result.ValidationErrors.Add(new ValidationErrorInfo { Message = $"{formId} has no parameter row" });
                return result;
            }
            var root = XElement.Parse(parameters);
            foreach (var name in parameter.Names)
            {
                root.SetElementValue(name, Convert.ToString(parameter[name]));
            }
            DBUtils.Execute(ctx, "UPDATE T_BAS_SYSPARAMETER SET FPARAMETERS = @FPARAMETERS" + RowFilter,
                RowKey(formId, orgId, acctBookId).Append(new SqlParam("@FPARAMETERS", KDDbType.String, root.ToString(SaveOptions.DisableFormatting))).ToArray());
            return result;
        }

        /// <summary>The row's FPARAMETERS, or null where there is no row (own).</summary>
        private static string LoadParameters(Context ctx, string formId, long orgId, long acctBookId)
        {
            using (var reader = DBUtils.ExecuteReader(ctx, "SELECT FPARAMETERS FROM T_BAS_SYSPARAMETER" + RowFilter, RowKey(formId, orgId, acctBookId)))
            {
                return reader.Read() ? DBReaderUtils.GetString(reader, "FPARAMETERS") : null;
            }
        }

        private static SqlParam[] RowKey(string formId, long orgId, long acctBookId)
        {
            return new[]
            {
                new SqlParam("@FPARAMETEROBJID", KDDbType.String, formId),
                new SqlParam("@FORGID", KDDbType.Int32, orgId),
                new SqlParam("@FACCTBOOKID", KDDbType.Int32, acctBookId)
            };
        }
    }

    public static class UserParamterServiceHelper
    {
        private const string RowFilter = " WHERE FFORMID = @FFORMID AND FUSERID = @FUSERID AND FPARAMETEROBJID = @FPARAMETEROBJID";

        /// <summary>
        /// FPARAMETERS of the T_SYS_USERPARAMETER row, or null.
        /// </summary>
        public static string Load(Context ctx, string formId, long userId, string parameterObjId)
        {
            using (var reader = DBUtils.ExecuteReader(ctx, "SELECT FPARAMETERS FROM T_SYS_USERPARAMETER" + RowFilter, RowKey(formId, userId, parameterObjId)))
            {
                return reader.Read() ? DBReaderUtils.GetString(reader, "FPARAMETERS") : null;
            }
        }

        /// <summary>
        /// Updates the row, or inserts it.
        /// </summary>
        public static void Save(Context ctx, string formId, long userId, string parameters, string parameterObjId)
        {
            var values = RowKey(formId, userId, parameterObjId).Append(new SqlParam("@FPARAMETERS", KDDbType.String, parameters)).ToArray();
            if (DBUtils.Execute(ctx, "UPDATE T_SYS_USERPARAMETER SET FPARAMETERS = @FPARAMETERS" + RowFilter, values) == 0)
            {
                DBUtils.Execute(ctx, @"INSERT INTO T_SYS_USERPARAMETER(FFORMID, FUSERID, FPARAMETEROBJID, FPARAMETERS)
VALUES (@FFORMID, @FUSERID, @FPARAMETEROBJID, @FPARAMETERS)", values);
            }
        }

        private static SqlParam[] RowKey(string formId, long userId, string parameterObjId)
        {
            return new[]
            {
                new SqlParam("@FFORMID", KDDbType.String, formId),
                new SqlParam("@FUSERID", KDDbType.Int32, userId),
                new SqlParam("@FPARAMETEROBJID", KDDbType.String, parameterObjId)
            };
        }
    }
}
