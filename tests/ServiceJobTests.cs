/*
 * Runs the installer plug-ins that call the host's service helpers (the YunZhiJia, group, bill
 * number and serialization classes) on fresh SQLite databases from Host.NewDatabase, then checks
 * the stored rows through Host.Rows and the returned log text from Host.Run. Where a second run
 * must change nothing, the test compares Host.Dump snapshots after the first and the second run.
 * Several tests pick a branch through the category or database type given to Host.NewDatabase, and
 * one sets the IsDeployAsPublicCloud environment variable around a single run. The Base64 pattern
 * and the CustomFilterSetting helper let assertions check encrypted or reserialized values whose
 * exact text is not fixed.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Install.Core;
using Kingdee.BOS.Install.PlugIn;
using Xunit;

namespace InstallPlugIns.Tests
{
    /// <summary>
    /// The plug-ins that go through the host's services.
    /// </summary>
    public class ServiceJobTests
    {
        /// <summary>
        /// Two console detail rows, both hidden and switched off, and one subfunction row;
        /// depending on the branch, one detail is expected to end as 29|1|1 and the other as 4|0|0,
        /// and the subfunction to be removed or kept.
        /// </summary>
        private const string ConsoleDetails = @"
INSERT INTO T_META_CONSOLEDETAIL (FDETAILFUNCID, FVISIBLE, FHTMLSTATUS, FSTATUS) VALUES ('635b7d868bc20c', 0, 0, 0), ('5c3bf6489aa164', 0, 0, 0);
INSERT INTO T_META_CONSOLESUBFUNC (FSUBFUNCID) VALUES ('5c3be7b69aa162');";

        /// <summary>
        /// Letters, digits, '+' and '/' followed by optional '=' padding; the tests place it inside
        /// anchored patterns, so the whole value must be Base64.
        /// </summary>
        private const string Base64 = "[A-Za-z0-9+/]+=*";

        [Fact]
        public void CollaborativeCloudConfigInstaller_without_a_parameter_row_inserts_it_and_turns_the_cloud_on_once()
        {
            var ctx = Host.NewDatabase();
            Host.Execute(ctx, ConsoleDetails);

            // With no BD_BasePlatform row, the plug-in is expected to insert one whose
            // FStartCollaborativeCloud is True; Assert.Single also checks that exactly one such
            // row exists.
            Host.Run(ctx, new CollaborativeCloudConfigInstaller());

            Assert.Contains("<FStartCollaborativeCloud>True</FStartCollaborativeCloud>",
                Assert.Single(Host.Rows(ctx, "SELECT FPARAMETERS FROM T_BAS_SYSPARAMETER WHERE FPARAMETEROBJID = 'BD_BasePlatform'")));
            // The top class row is expected to be added, the subfunction removed and
            // 635b7d868bc20c made visible as 29|1|1 while 5c3bf6489aa164 goes to 4|0|0; ORDER BY 1
            // sorts on the first column, so 5c3b comes first.
            Assert.Equal(new[] { "5BADA49A-F83D-437F-A806-D080B95AD16A" }, Host.Rows(ctx, "SELECT FTOPCLASSID FROM T_META_TOPCLASS"));
            Assert.Empty(Host.Rows(ctx, "SELECT * FROM T_META_CONSOLESUBFUNC"));
            Assert.Equal(new[] { "5c3bf6489aa164|4|0|0", "635b7d868bc20c|29|1|1" }, Host.Rows(ctx, "SELECT * FROM T_META_CONSOLEDETAIL ORDER BY 1"));
            // A user parameter row keyed by the plug-in's name is expected to hold 'true'.
            Assert.Equal(new[] { "true" }, Host.Rows(ctx, "SELECT FPARAMETERS FROM T_SYS_USERPARAMETER WHERE FPARAMETEROBJID = 'CollaborativeCloudConfigInstaller'"));
            // A second run must change nothing, so the parameter, menu and detail rows are not
            // written again.
            var afterFirstRun = Host.Dump(ctx);
            Host.Run(ctx, new CollaborativeCloudConfigInstaller());
            Assert.Equal(afterFirstRun, Host.Dump(ctx));
        }

        [Theory]
        [InlineData("", "True", "5BADA49A-F83D-437F-A806-D080B95AD16A|", "5c3bf6489aa164|4|0|0", "635b7d868bc20c|29|1|1")]
        [InlineData("EID1", "False", "|5c3be7b69aa162", "5c3bf6489aa164|29|1|1", "635b7d868bc20c|4|0|0")]
        public void CollaborativeCloudConfigInstaller_with_a_parameter_row_turns_the_cloud_on_unless_another_setup_is_there(
            string eid, string started, string menus, string classicDetail, string signInDetail)
        {
            var ctx = Host.NewDatabase();
            // An empty EID takes the same path as the no-row test, switching the existing flag to
            // True, adding the top class and removing the subfunction; EID1 sets the flag to
            // False, adds no top class, keeps the subfunction and makes 5c3bf6489aa164 the visible
            // detail instead. FSystemMenuDisplayMode stays 0 in both cases.
            Host.Execute(ctx, ConsoleDetails + $@"
INSERT INTO T_BAS_SYSPARAMETER (FORGID, FACCTBOOKID, FPARAMETEROBJID, FPARAMETERS)
    VALUES (0, 0, 'BD_BasePlatform', '<P><FSystemMenuDisplayMode>0</FSystemMenuDisplayMode><FStartCollaborativeCloud>x</FStartCollaborativeCloud></P>');
INSERT INTO T_BAS_YUNZHIJIAINFO (FEID, FISPRIVATE, FISSENDMSG, FCLOUDSERVICEHOST) VALUES ('{eid}', '0', '0', '')");

            Host.Run(ctx, new CollaborativeCloudConfigInstaller());

            // Each parameters XML is parsed and reduced to 'menu mode|cloud flag', and exactly one
            // parameter row must exist.
            Assert.Equal(new[] { "0|" + started }, Host.Rows(ctx, "SELECT FPARAMETERS FROM T_BAS_SYSPARAMETER").ConvertAll(parameters =>
                XElement.Parse(parameters).Element("FSystemMenuDisplayMode").Value + "|" + XElement.Parse(parameters).Element("FStartCollaborativeCloud").Value));
            // Two scalar subqueries give a single row 'top classes|subfunctions'; group_concat
            // over no rows is NULL, which Host.Rows writes as empty, hence the values ending or
            // starting with '|'.
            Assert.Equal(new[] { menus }, Host.Rows(ctx, "SELECT (SELECT group_concat(FTOPCLASSID) FROM T_META_TOPCLASS), (SELECT group_concat(FSUBFUNCID) FROM T_META_CONSOLESUBFUNC)"));
            Assert.Equal(new[] { classicDetail, signInDetail }, Host.Rows(ctx, "SELECT * FROM T_META_CONSOLEDETAIL ORDER BY 1"));
            // Both branches are expected to write the 'true' user parameter.
            Assert.Equal(new[] { "true" }, Host.Rows(ctx, "SELECT FPARAMETERS FROM T_SYS_USERPARAMETER"));
        }

        [Theory]
        [InlineData(typeof(AIConfigInstaller), "BOS_AIConfig")]
        [InlineData(typeof(BDEmpinfoBankCodeEncrptInstaller), "BD_Empinfo")]
        [InlineData(typeof(BDPersonCardNoEncrptInstaller), "DB_Person")]
        [InlineData(typeof(YunZhiJiaImageUrlEncrptInstaller), "SEC_XTUser")]
        public void Cvp_installers_white_list_and_set_up_the_field_once(Type plugIn, string formId)
        {
            var ctx = Host.NewDatabase();

            // The first run must log the success result and enable exactly one white-list row for
            // the form id that goes with this plug-in.
            var log = Host.Run(ctx, (AbstractKDInstaller)Activator.CreateInstance(plugIn));

            Assert.Contains("执行结果：True", log);
            Assert.Equal(new[] { "1" }, Host.Rows(ctx, $"SELECT COUNT(*) FROM T_BOS_CVPWHITELIST WHERE FOBJECTTYPEID = '{formId}' AND FISENABLE = '1'"));
            // A second run must log the already-initialized message and leave the whole white list
            // at a single row.
            log = Host.Run(ctx, (AbstractKDInstaller)Activator.CreateInstance(plugIn));
            Assert.Contains("已初始化，不需执行", log);
            Assert.Equal(new[] { "1" }, Host.Rows(ctx, "SELECT COUNT(*) FROM T_BOS_CVPWHITELIST"));
        }

        [Fact]
        public void MobParamterSystemInstaller_encrypts_the_non_blank_bank_accounts_once()
        {
            var ctx = Host.NewDatabase();
            // Only rows keyed 624D5CB8-101D-43A1-A7B8-2B57AFBE1626 count: row 1 holds a number,
            // row 2 is blank and row 3 holds a number under another key, so only row 1 is expected
            // to change.
            Host.Execute(ctx, @"INSERT INTO T_MOB_USERCONFIG (FID, FUSERID, FKEY, FVALUE) VALUES
                (1, 10, '624D5CB8-101D-43A1-A7B8-2B57AFBE1626', '6222000011112222'), (2, 11, '624D5CB8-101D-43A1-A7B8-2B57AFBE1626', ' '),
                (3, 12, 'OTHER', '6222000033334444')");

            Host.Run(ctx, new MobParamterSystemInstaller());

            var rows = Host.Rows(ctx, "SELECT FID, FVALUE FROM T_MOB_USERCONFIG ORDER BY FID");
            // Only the form of the encrypted value is checked: it must be all Base64 and must
            // differ from the plain number.
            Assert.Matches($"^1\\|{Base64}$", rows[0]);
            Assert.NotEqual("1|6222000011112222", rows[0]);
            Assert.Equal(new[] { "2| ", "3|6222000033334444" }, rows.GetRange(1, 2));
            // A second run must leave row 1 as it is, so the encrypted value is not encrypted
            // again.
            var afterFirstRun = Host.Dump(ctx);
            Host.Run(ctx, new MobParamterSystemInstaller());
            Assert.Equal(afterFirstRun, Host.Dump(ctx));
        }

        [Fact]
        public void YunZhiJiaSecretKeyEncryptStorageInstaller_encrypts_the_account_keys_and_app_secrets_once()
        {
            var ctx = Host.NewDatabase();
            // Row 2's empty account key must stay empty while both app secrets are encrypted.
            Host.Execute(ctx, @"INSERT INTO T_BAS_PUBLICACCOUNT (FID, FACCOUNTKEY) VALUES (1, 'key1'), (2, '');
                INSERT INTO T_BAS_LIGHTAPP (FID, FAPPSECRET) VALUES (1, 'secret1'), (2, 'secret2')");

            var log = Host.Run(ctx, new YunZhiJiaSecretKeyEncryptStorageInstaller());

            // Joining the rows with '|' gives '1|<Base64>|2|', where the trailing empty field is
            // row 2's key.
            Assert.Matches($"^1\\|{Base64}\\|2\\|$", string.Join("|", Host.Rows(ctx, "SELECT FID, FACCOUNTKEY FROM T_BAS_PUBLICACCOUNT ORDER BY FID")));
            // Neither stored app secret may still contain the plain text 'secret'.
            Assert.DoesNotMatch("secret", string.Join("|", Host.Rows(ctx, "SELECT FAPPSECRET FROM T_BAS_LIGHTAPP")));
            // The logged counts are 1 for public accounts, because the empty key is not counted,
            // and 2 for light apps.
            Assert.Contains("云之家公共号加密行数:1", log);
            Assert.Contains("云之家轻应用加密行数:2", log);
            var afterFirstRun = Host.Dump(ctx);
            // On a second run both counts are 0 and the Dump is unchanged, so values already
            // encrypted are not encrypted again.
            log = Host.Run(ctx, new YunZhiJiaSecretKeyEncryptStorageInstaller());
            Assert.Equal(afterFirstRun, Host.Dump(ctx));
            Assert.Contains("云之家公共号加密行数:0", log);
            Assert.Contains("云之家轻应用加密行数:0", log);
        }

        [Theory]
        [InlineData("HTTPS://IDATA-API.cloud-host.example/api", "https://aws-idata-api.cloud-host.example")]
        [InlineData("https://idata.other-host.example", "https://idata.other-host.example")]
        public void IntelligenceDataHostInstaller_moves_the_old_default_url_only(string url, string expected)
        {
            var ctx = Host.NewDatabase();
            Host.Execute(ctx, $@"INSERT INTO T_BAS_SYSPARAMETER (FORGID, FACCTBOOKID, FPARAMETEROBJID, FPARAMETERS)
                VALUES (0, 0, 'BAS_IntelligenceDataSystemParam', '<P><FIntelligenceUrl>{url}</FIntelligenceUrl></P>')");

            // The first case, with an upper-cased scheme and host and an added path, is still
            // expected to be moved to the new host; the second, which points at another host, must
            // stay as it is.
            Host.Run(ctx, new IntelligenceDataHostInstaller());

            // Reads FIntelligenceUrl back out of the stored parameter XML.
            Assert.Equal(new[] { expected }, Host.Rows(ctx, "SELECT FPARAMETERS FROM T_BAS_SYSPARAMETER")
                .ConvertAll(parameters => XElement.Parse(parameters).Element("FIntelligenceUrl").Value));
        }

        [Fact]
        public void IntelligenceDataHostInstaller_on_public_cloud_stops_the_schedule_and_leaves_the_url()
        {
            var ctx = Host.NewDatabase();
            Host.Execute(ctx, @"INSERT INTO T_BAS_SYSPARAMETER (FORGID, FACCTBOOKID, FPARAMETEROBJID, FPARAMETERS)
                VALUES (0, 0, 'BAS_IntelligenceDataSystemParam', '<P><FIntelligenceUrl>https://idata-api.cloud-host.example</FIntelligenceUrl></P>');
                INSERT INTO T_BAS_SCHEDULEINFO (FSCHEDULETYPEID, FSTATUS) VALUES ('BAS_IntelligenceGetCloud', '1'), ('OTHER', '1')");
            // The variable is cleared in finally, so a failing run does not leave later tests in
            // public-cloud mode; the tests run one at a time, so no other test sees it meanwhile.
            Environment.SetEnvironmentVariable("IsDeployAsPublicCloud", "true");
            try
            {
                Host.Run(ctx, new IntelligenceDataHostInstaller());
            }
            finally
            {
                Environment.SetEnvironmentVariable("IsDeployAsPublicCloud", null);
            }

            // Only the BAS_IntelligenceGetCloud schedule is expected to be switched to 0; the
            // OTHER schedule keeps 1.
            Assert.Equal(new[] { "BAS_IntelligenceGetCloud|0", "OTHER|1" }, Host.Rows(ctx, "SELECT * FROM T_BAS_SCHEDULEINFO ORDER BY 1"));
            // The old default URL, which the previous test expects to be moved, stays unchanged in
            // this case.
            Assert.Contains("<FIntelligenceUrl>https://idata-api.cloud-host.example</FIntelligenceUrl>", Host.Rows(ctx, "SELECT FPARAMETERS FROM T_BAS_SYSPARAMETER")[0]);
        }

        [Fact]
        public void DataRuleRepairInstaller_rewrites_each_rule_and_goes_on_past_one_that_fails()
        {
            var ctx = Host.NewDatabase();
            // R1 has both XML columns, R2 holds text that is not XML, and R3 has FXML only.
            Host.Execute(ctx, @"INSERT INTO T_SEC_DATARULE (FITEMID, FXML, FDETAILXML) VALUES
                ('R1', '<DataRule><Id>R1</Id><CustomFilterSetting>oversized</CustomFilterSetting></DataRule>',
                       '<DataRule><Id>R1</Id><CustomFilterSetting>oversized detail</CustomFilterSetting></DataRule>'),
                ('R2', 'not xml', NULL),
                ('R3', '<DataRule><Id>R3</Id><CustomFilterSetting>oversized</CustomFilterSetting></DataRule>', NULL)");

            var log = Host.Run(ctx, new DataRuleRepairInstaller());

            // The failure on R2 is logged with its id, and R3, which comes after it, must still be
            // rewritten, so one bad rule does not stop the others.
            Assert.Contains("ERROR [Instanll PlugIn] the data rule repair is error.data rule id:R2", log);
            var rows = Host.Rows(ctx, "SELECT FITEMID, FXML, FDETAILXML FROM T_SEC_DATARULE ORDER BY FITEMID");
            // R2 is left untouched, and its NULL detail reads as empty.
            Assert.Equal("R2|not xml|", rows[1]);
            // Each rewritten CustomFilterSetting is expected to hold, as text, an element named
            // after the SEC_DataRule form with a single Id child, the shape the
            // DynamicObjectDcxmlBinder stub writes; R3, whose FDETAILXML was NULL, is expected to
            // get one too.
            Assert.Equal(new[]
            {
                "R1|<SEC_DataRule><Id>R1</Id></SEC_DataRule>|<SEC_DataRule><Id>R1</Id></SEC_DataRule>",
                "R3|<SEC_DataRule><Id>R3</Id></SEC_DataRule>|<SEC_DataRule><Id>R3</Id></SEC_DataRule>"
            }, new[] { rows[0], rows[2] }.Select(row =>
            {
                // Each row is reduced to its id plus the CustomFilterSetting text of both XML
                // columns, so only the inner setting is compared and not the whole reserialized
                // rule.
                var values = row.Split('|');
                return string.Join("|", values[0], CustomFilterSetting(values[1]), CustomFilterSetting(values[2]));
            }));
        }

        [Theory]
        [InlineData(DatabaseType.Mysql, 25)]
        [InlineData((DatabaseType)0, 0)]
        public void DataRuleRepairInstaller_GetMaxLenght_gives_the_larger_xml_length_where_its_type_has_a_query(DatabaseType type, long expected)
        {
            // The two XML lengths are 10 and 25 characters.
            var ctx = Host.NewDatabase(type: type);
            Host.Execute(ctx, "INSERT INTO T_SEC_DATARULE (FITEMID, FXML, FDETAILXML) VALUES ('R1', '0123456789', '0123456789012345678901234')");

            // For Mysql the larger of the two lengths, 25, is expected; for type 0 the expected
            // result is 0.
            Assert.Equal(expected, new DataRuleRepairInstaller().GetMaxLenght(ctx, "R1"));
        }

        /// <summary>
        /// R1 of SAL_Order and R3 of PUR_Order are repair rules; R2 has FISREPAIR '0', which
        /// GetAllRepairRules filters out.
        /// </summary>
        private const string BillCodeRules = "INSERT INTO T_BAS_BILLCODERULE (FID, FBILLFORMID, FISREPAIR) VALUES ('R1', 'SAL_Order', '1'), ('R2', 'SAL_Order', '0'), ('R3', 'PUR_Order', '1')";

        [Fact]
        public void BuildBillNoRepairInstaller_on_MSSQLSERVER_builds_a_table_for_each_repair_rule()
        {
            // The MSSQLSERVER category is the one expected to build the tables, here on a SQLite
            // file.
            var ctx = Host.NewDatabase(Context.DataBaseCategory.MSSQLSERVER);
            Host.Execute(ctx, BillCodeRules);

            Host.Run(ctx, new BuildBillNoRepairInstaller());

            // Joining the map to sqlite_master checks both that each rule is recorded and that its
            // T_BAS_BILLNOREPAIR_ table named after the rule id exists; R2 must have neither.
            Assert.Equal(new[] { "PUR_Order|R3|T_BAS_BILLNOREPAIR_R3", "SAL_Order|R1|T_BAS_BILLNOREPAIR_R1" }, Host.Rows(ctx,
                "SELECT m.FFORMID, m.FRULEID, t.name FROM T_BAS_BILLNOREPAIRMAP m JOIN sqlite_master t ON t.name = m.FTABLENAME ORDER BY 1"));
        }

        [Fact]
        public void BuildBillNoRepairInstaller_on_another_category_builds_nothing()
        {
            // The default category 0 is expected to leave every table and row as it was.
            var ctx = Host.NewDatabase();
            Host.Execute(ctx, BillCodeRules);
            var before = Host.Dump(ctx);

            Host.Run(ctx, new BuildBillNoRepairInstaller());

            Assert.Equal(before, Host.Dump(ctx));
        }

        [Fact]
        public void BuildGroupLogFieldInstaller_adds_the_log_fields_and_logs_its_end_when_the_service_throws()
        {
            var ctx = Host.NewDatabase();
            // One form whose metadata holds a plain Field and a GroupField naming T_BD_GROUPTAB,
            // which has only FID.
            Host.Execute(ctx, @"CREATE TABLE T_BD_GROUPTAB (FID INT);
                INSERT INTO T_META_OBJECTTYPE (FID, FKERNELXML) VALUES ('BD_Group',
                    '<FormMetadata><BusinessInfo><BusinessInfo><Elements><Field /><GroupField><TableName>T_BD_GROUPTAB</TableName></GroupField></Elements></BusinessInfo></BusinessInfo></FormMetadata>')");

            Host.Run(ctx, new BuildGroupLogFieldInstaller());

            // The four log columns are expected after FID, in the order of the LogFields list in
            // GroupServiceHelper.
            Assert.Equal(new[] { "FID,FCREATORID,FCREATEDATE,FMODIFIERID,FMODIFYDATE" }, Host.Rows(ctx, "SELECT group_concat(name) FROM pragma_table_info('T_BD_GROUPTAB')"));
            // With the table gone, the column lookup comes back empty and the ALTER TABLE fails on
            // a missing table, so on the next run the service throws.
            Host.Execute(ctx, "DROP TABLE T_BD_GROUPTAB");
            var log = Host.Run(ctx, new BuildGroupLogFieldInstaller());
            // Because '.' does not match a line break, the start line, the ERROR line for the
            // failure and the INFO end line must follow one another on consecutive lines, which
            // shows the end is still logged after the error.
            Assert.Matches(new Regex("开始构建分组数据表日志字段.*\nERROR .*构建分组数据表日志字段失败.*\nINFO .*结束构建分组数据表日志字段"), log);
        }

        [Theory]
        [InlineData((Context.DataBaseCategory)0, true)]
        [InlineData(Context.DataBaseCategory.AdministrativeCenter, false)]
        public void BuildGroupLevelInstaller_builds_nothing_on_the_stand_ins_database(Context.DataBaseCategory category, bool looksForForms)
        {
            var ctx = Host.NewDatabase(category);
            Host.Execute(ctx, @"CREATE TABLE T_BD_GROUPTAB (FID INT, FPARENTID INT, FFULLPARENTID VARCHAR(500));
                INSERT INTO T_META_OBJECTTYPE (FID, FMODELTYPEID, FDEVTYPE, FKERNELXML) VALUES ('BD_Group', 400, 0,
                    '<FormMetadata><BusinessInfo><BusinessInfo><Elements><GroupField><TableName>T_BD_GROUPTAB</TableName></GroupField></Elements></BusinessInfo></BusinessInfo></FormMetadata>')");
            var before = Host.Dump(ctx);

            var log = Host.Run(ctx, new BuildGroupLevelInstaller());

            // Whatever the category, no table or row changes on this database.
            Assert.Equal(before, Host.Dump(ctx));
            // Only category 0 is expected to log the start of fetching the base data form ids;
            // AdministrativeCenter is expected to stop before that step.
            Assert.Equal(looksForForms, log.Contains("开始获取所有基础资料FormId"));
        }

        /// <summary>
        /// Parses a data rule XML and gives the text of its CustomFilterSetting child; a missing
        /// child makes Element return null and the call throw, which fails the test.
        /// </summary>
        private static string CustomFilterSetting(string dataRuleXml)
        {
            return XElement.Parse(dataRuleXml).Element("CustomFilterSetting").Value;
        }
    }
}
