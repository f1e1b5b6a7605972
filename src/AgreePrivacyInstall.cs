/*
 * After install, this seeds T_SEC_PRIVACYPOLICYINFO from each user's latest agreement in
 * T_BAS_USERPRIVACYSTATICS, but only while the target table is still empty.
 * InitAgreePrivacyVersionInfo counts target rows and reads the newest agreeing rows into a
 * dictionary keyed by user ID. It then reserves two sequence IDs per user and runs two inserts per
 * user in one batch. Errors are caught both there and in OnPostInstall and written at Info level,
 * so a failure does not stop the install.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Install.Core;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Log;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Install.PlugIn
{

    #region 协议表初始化
    public class AgreePrivacyInstall : AbstractKDInstaller
    {
        public override void OnPostInstall(object s, AbstractKDInstaller e)
        {
            base.OnPostInstall(s, e);
            try
            {
                LoggerWithContext.Info(this.Context, "BAS PlugIn", "Start AgreePrivacyInstall");
                // Database work uses the event argument's context, while the log calls use this
                // installer's own context.
                InitAgreePrivacyVersionInfo(e.Context);
                LoggerWithContext.Info(this.Context, "BAS PlugIn", "end AgreePrivacyInstall");
            }
            catch (Exception ex)
            {
                LoggerWithContext.Info(this.Context, "BAS PlugIn", string.Format("AgreePrivacyInstall error。{0}", ex.Message));
            }
        }

        private void InitAgreePrivacyVersionInfo(Context ctx)
        {
            try
            {
                int tableCount = 0;
                Dictionary<long, string> dicAgree = new Dictionary<long, string>();
                long user = 0;
                #region 判断协议表是否初始化
                string sql = @"select count(*) as icount from T_SEC_PRIVACYPOLICYINFO";
                using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql))
                {
                    if (reader.Read())
                    {
                        string s = ObjectUtils.GetString(reader["icount"]);
                        // If the count cannot be parsed, tableCount stays 0 and the table is
                        // treated as empty.
                        int.TryParse(s, out tableCount);
                    }
                }
                // Any existing row marks the seeding as done, which makes a rerun a no-op even if
                // more users have agreed since.
                if (tableCount > 0)
                {//已执行过初始化 不在处理
                    return;
                }

                #endregion
                #region 取用户记录
                //用户同意协议记录
                sql = @" select t.FUSERID,t.FOPERATIONTIME,t.FVERSION from T_BAS_USERPRIVACYSTATICS t 
                        left join (select FUSERID,max(FOPERATIONTIME) as FOPERATIONTIME from T_BAS_USERPRIVACYSTATICS where FISAGREE=1 group by  FUSERID) t2 
                        on t.FUSERID=t2.FUSERID 
                        where t.FOPERATIONTIME=t2.FOPERATIONTIME order by t.FOPERATIONTIME desc;";
                // The join matches each user's rows to that user's latest FOPERATIONTIME among
                // FISAGREE=1 rows. Users with no agreeing row drop out through the WHERE, and
                // results come newest first.
                using (IDataReader reader = DBUtils.ExecuteReader(ctx, sql))
                {
                    while (reader.Read())
                    {
                        string agreeDate = ObjectUtils.GetString(reader["FOPERATIONTIME"]);
                        string userId = ObjectUtils.GetString(reader["FUSERID"]);
                        // A user ID that does not parse becomes 0 and is stored under key 0.
                        long.TryParse(userId, out user);
                        // Two rows for one user with the same latest time both come back; only the
                        // first one read is kept.
                        if (!dicAgree.ContainsKey(user))
                        {
                            dicAgree.Add(user, agreeDate);
                        }
                    }
                }
                #endregion
                if (dicAgree.Count() <= 0)
                {
                    return;
                }

                #region 生成ID 初始化用户记录
                //如果是要插入协议数据，需要使用SEQUENCE的方式去构造插入的数据
                List<string> sqls = new List<string>();
                SequenceReader sequenceReader = new SequenceReader(ctx);
                // Example: 3 users need 6 IDs; the loop uses ids[0] and ids[1] for the first user,
                // ids[2] and ids[3] for the second, advancing i twice per user.
                int seqCount = dicAgree.Count * 2;//每个用户两条记录
                int[] ids = sequenceReader.GetSequence<int>("T_SEC_PRIVACYPOLICYINFO", seqCount).ToArray();
                int i = 0;
                foreach (KeyValuePair<long, string> entry in dicAgree)
                {
                    #region 生成sql 添加内部集成版和全面支持版
                    // Single quotes are doubled because the time is pasted into a SQL literal, and
                    // a null time becomes an empty string. The text must match the yyyy-mm-dd
                    // hh24:mi:ss pattern given to to_date.
                    string agreeTime = (entry.Value ?? string.Empty).Replace("'", "''");
                    // Each user gets two rows with the same time and status '1', differing in
                    // FVERSION and in FTYPE ('1' here, '0' in the second).
                    string sql1 = string.Format(@"insert into T_SEC_PRIVACYPOLICYINFO(FID,FUSERID,FVERSION,FSTATUS,FDATETIME,FTYPE,FPROTYPE)
                                    values({0},{1},'YS20220901','1',to_date('{2}' , 'yyyy-mm-dd hh24:mi:ss'),'1','0')", ids[i], entry.Key, agreeTime);
                    i = i + 1;
                    string sql2 = string.Format(@"insert into T_SEC_PRIVACYPOLICYINFO(FID,FUSERID,FVERSION,FSTATUS,FDATETIME,FTYPE,FPROTYPE)
                                    values({0},{1},'UA20220901','1',to_date('{2}' , 'yyyy-mm-dd hh24:mi:ss'),'0','0')", ids[i], entry.Key, agreeTime);
                    sqls.Add(sql1);
                    sqls.Add(sql2);
                    i = i + 1;
                    #endregion
                }

                if (sqls.Count > 0)
                {
                    DBUtils.ExecuteBatch(ctx, sqls, sqls.Count);
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Exceptions, including a failed batch, are logged at Info level and not rethrown.
                LoggerWithContext.Info(this.Context, "BAS PlugIn", string.Format("AgreePrivacyInstall.InitAgreePrivacyVersionInfo error:{0}", ex.Message));
            }
        }
    }
    #endregion
}
