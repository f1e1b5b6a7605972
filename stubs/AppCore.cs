// Stand-in for the installer host: id sequences and the multi-level approval columns.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Log;

namespace Kingdee.BOS.App.Core
{
    public class SequenceReader
    {
        private readonly Context ctx;

        public SequenceReader(Context ctx)
        {
            this.ctx = ctx;
        }

        /// <summary>
        /// The count ids after the largest FID of the table.
        /// </summary>
        public IEnumerable<T> GetSequence<T>(string tableName, int count)
        {
            long max = DBUtils.ExecuteScalar<long>(ctx, $"SELECT MAX(FID) FROM {tableName}");
            return Enumerable.Range(1, count).Select(i => (T)Convert.ChangeType(max + i, typeof(T))).ToList();
        }
    }

    public static class FormDBUtils
    {
        public static void CreateMultiApprovalASCProcInstState(Context ctx, string tableName)
        {
            DBUtils.Execute(ctx, $"ALTER TABLE {tableName} ADD COLUMN FASCPROCINSTSTATE TEXT");
        }

        public static void CreateMultiApprovalReceiver(Context ctx, string tableName)
        {
            DBUtils.Execute(ctx, $"ALTER TABLE {tableName} ADD COLUMN FRECEIVERNAMES TEXT");
        }

        /// <summary>
        /// An SQLite text column already holds any length, so the column is left as it is.
        /// </summary>
        public static void AlterMultiApprovalReceiver(Context ctx, string tableName)
        {
            LoggerWithContext.Info(ctx, "FormDBUtils", $"FRECEIVERNAMES of {tableName} already holds any length");
        }
    }
}
