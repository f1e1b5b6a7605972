/*
 * Runs each database-only installer plug-in against a fresh SQLite file from Host.NewDatabase,
 * seeds the rows it needs with Host.Execute, runs it through Host.Run (Context set, then
 * OnPreInstall, then OnPostInstall) and compares the result through Host.Rows, where a row reads
 * as its values joined by '|' and NULL reads as an empty string. Where a test checks that a second
 * run changes nothing, it compares Host.Dump, which holds the whole schema and every row, after
 * the first and the second run. The two seed constants are shared by a dedicated test and by the
 * management centre theory, so both start from the same rows.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS;
using Kingdee.BOS.Install.Core;
using Kingdee.BOS.Install.PlugIn;
using Xunit;

namespace InstallPlugIns.Tests
{
    /// <summary>
    /// The plug-ins that work on the database alone.
    /// </summary>
    public class DatabaseJobTests
    {
        /// <summary>
        /// Two permission objects, of which only OBJ1 holds an entry for the seeded permission
        /// item, and one role function entry for that item with status 1 and data rule RULE1; the
        /// attachment test expects the new items to reach OBJ1 alone and the role's entries to copy
        /// that status and rule.
        /// </summary>
        private const string PermissionRows = @"
INSERT INTO T_SEC_PERMISSIONOBJECT (FITEMID) VALUES ('OBJ1'), ('OBJ2');
INSERT INTO T_SEC_PERMISSIONOBJECTENTRY (FITEMID, FENTRYID, FPERMISSIONITEMID) VALUES ('OBJ1', 'E1', 'e48e2e1e5eb94f058306a5e88a8019ed');
INSERT INTO T_SEC_FUNCPERMISSIONENTRY (FITEMID, FENTRYID, FPERMISSIONITEMID, FPERMISSIONSTATUS, FDATARULE)
    VALUES ('ROLE1', 'F1', 'e48e2e1e5eb94f058306a5e88a8019ed', 1, 'RULE1');";

        /// <summary>
        /// Four tables listed in T_WF_MULTIAPPROVALDESC: one with neither approval column, one with
        /// FASCPROCINSTSTATE only, one with both, and one without FID; the column test expects the
        /// first three to end with both columns and T_MA_NOFID to be left with FENTRYID alone.
        /// </summary>
        private const string MultiApprovalTables = @"
CREATE TABLE T_MA_NEW (FID INT);
CREATE TABLE T_MA_HALF (FID INT, FASCPROCINSTSTATE TEXT);
CREATE TABLE T_MA_DONE (FID INT, FASCPROCINSTSTATE TEXT, FRECEIVERNAMES TEXT);
CREATE TABLE T_MA_NOFID (FENTRYID INT);
INSERT INTO T_WF_MULTIAPPROVALDESC (FMATABNAME) VALUES ('T_MA_NEW'), ('T_MA_HALF'), ('T_MA_DONE'), ('T_MA_NOFID');";

        [Fact]
        public void WarnMessageProcessInstaller_gives_empty_widths_150()
        {
            // Entry 1 has a blank width and entry 2 a set width of 80, so the expected rows are
            // 1|150 for the filled-in default and 2|80 left as it was.
            var ctx = Host.NewDatabase();
            Host.Execute(ctx, "INSERT INTO T_BAS_WARNDISPLAYENTRY (FENTRYID, FIELDWIDTH) VALUES (1, ''), (2, '80')");

            Host.Run(ctx, new WarnMessageProcessInstaller());

            Assert.Equal(new[] { "1|150", "2|80" }, Host.Rows(ctx, "SELECT FENTRYID, FIELDWIDTH FROM T_BAS_WARNDISPLAYENTRY ORDER BY FENTRYID"));
        }

        [Fact]
        public void AttachmentPermissionInstaller_presets_the_items_for_objects_and_roles_once()
        {
            var ctx = Host.NewDatabase();
            Host.Execute(ctx, PermissionRows);

            Host.Run(ctx, new AttachmentPermissionInstaller());

            // The six items the plug-in is expected to create, written in ordinal order so they
            // line up with results sorted by ORDER BY FITEMID.
            var items = new[] { "545c2a34761373", "545c2a67761375", "5f5c7f6f3026e0", "5f5c7f803026e2", "6253944b528c64", "fc118492fd6945bba5d6b9aad1532828" };
            // The LEFT JOIN with COUNT gives 0 for an item with no locale 2052 name row and 2 or
            // more for duplicates, so expecting 'item|1' for each of the six rules out both a
            // missing and a repeated name.
            Assert.Equal(items.Select(item => item + "|1"), Host.Rows(ctx, @"SELECT i.FITEMID, COUNT(l.FPKID) FROM T_SEC_PERMISSIONITEM i
                LEFT JOIN T_SEC_PERMISSIONITEM_L l ON l.FITEMID = i.FITEMID AND l.FLOCALEID = 2052 GROUP BY i.FITEMID ORDER BY i.FITEMID"));
            // OBJ1 must end with its seeded item plus the six new ones, sorted ordinally to match
            // the ORDER BY; since every expected row starts with OBJ1, OBJ2, which held no entry,
            // must get none.
            Assert.Equal(items.Append("e48e2e1e5eb94f058306a5e88a8019ed").Order(StringComparer.Ordinal).Select(item => "OBJ1|" + item),
                Host.Rows(ctx, "SELECT FITEMID, FPERMISSIONITEMID FROM T_SEC_PERMISSIONOBJECTENTRY ORDER BY FPERMISSIONITEMID"));
            // The role is expected to get five new function entries, not six, because
            // 6253944b528c64 is left out, and each one keeps the seed row's status 1 and rule
            // RULE1; the FENTRYID filter hides the seed row itself.
            Assert.Equal(items.Where(item => item != "6253944b528c64").Select(item => $"ROLE1|{item}|1|RULE1"), Host.Rows(ctx,
                "SELECT FITEMID, FPERMISSIONITEMID, FPERMISSIONSTATUS, FDATARULE FROM T_SEC_FUNCPERMISSIONENTRY WHERE FENTRYID <> 'F1' ORDER BY FPERMISSIONITEMID"));

            // A second run must leave the Dump identical, so re-running adds no duplicate item,
            // name, object entry or function entry.
            var afterFirstRun = Host.Dump(ctx);
            Host.Run(ctx, new AttachmentPermissionInstaller());
            Assert.Equal(afterFirstRun, Host.Dump(ctx));
        }

        [Theory]
        [InlineData(typeof(AttachmentPermissionInstaller), PermissionRows)]
        [InlineData(typeof(CreatePrimaryKeyInstaller), "")]
        [InlineData(typeof(CreateMultiApprovalColumnsInstaller), MultiApprovalTables)]
        [InlineData(typeof(IntelligenceDataHostInstaller), @"INSERT INTO T_BAS_SCHEDULEINFO (FSCHEDULETYPEID, FSTATUS) VALUES ('BAS_IntelligenceGetCloud', '1');
            INSERT INTO T_BAS_SYSPARAMETER (FORGID, FACCTBOOKID, FPARAMETEROBJID, FPARAMETERS)
                VALUES (0, 0, 'BAS_IntelligenceDataSystemParam', '<P><FIntelligenceUrl>https://idata-api.cloud-host.example</FIntelligenceUrl></P>')")]
        [InlineData(typeof(DataRuleRepairInstaller), "INSERT INTO T_SEC_DATARULE (FITEMID, FXML) VALUES ('R1', '<DataRule><CustomFilterSetting>oversized</CustomFilterSetting></DataRule>')")]
        public void On_the_management_centre_database_nothing_changes(Type plugIn, string rows)
        {
            // Each seed row is data that the plug-in acts on in the ordinary tests, so an
            // unchanged Dump on this AdminDatabase category shows that the category alone keeps
            // the plug-in from changing anything.
            var ctx = Host.NewDatabase(Context.DataBaseCategory.AdminDatabase);
            Host.Execute(ctx, rows);
            var before = Host.Dump(ctx);

            // Activator builds each plug-in from its type, so every listed class needs a public
            // parameterless constructor.
            Host.Run(ctx, (AbstractKDInstaller)Activator.CreateInstance(plugIn));

            Assert.Equal(before, Host.Dump(ctx));
        }

        [Fact]
        public void AgreePrivacyInstall_writes_two_rows_a_user_at_the_latest_agreed_time()
        {
            var ctx = Host.NewDatabase();
            // User 100 agreed twice and then declined; user 200 agreed once. The expected rows
            // carry the time of each user's latest agreeing row, so user 100's later refusal does
            // not count.
            Host.Execute(ctx, @"INSERT INTO T_BAS_USERPRIVACYSTATICS (FUSERID, FOPERATIONTIME, FVERSION, FISAGREE) VALUES
                (100, '2022-09-01 10:00:00', 'V1', 1), (100, '2022-10-01 10:00:00', 'V2', 1), (100, '2022-11-01 10:00:00', 'V3', 0),
                (200, '2022-09-05 08:00:00', 'V1', 1)");

            Host.Run(ctx, new AgreePrivacyInstall());

            // Each user is expected to get two rows, one per fixed version, with FTYPE 0 and 1,
            // both stamped with that user's latest agreed time whatever version the user agreed
            // to.
            Assert.Equal(new[]
            {
                "100|UA20220901|0|2022-10-01 10:00:00", "100|YS20220901|1|2022-10-01 10:00:00",
                "200|UA20220901|0|2022-09-05 08:00:00", "200|YS20220901|1|2022-09-05 08:00:00"
            }, Host.Rows(ctx, "SELECT FUSERID, FVERSION, FTYPE, FDATETIME FROM T_SEC_PRIVACYPOLICYINFO ORDER BY FUSERID, FVERSION"));
            // Four distinct FIDs for the four rows means each inserted row gets its own id.
            Assert.Equal(new[] { "4" }, Host.Rows(ctx, "SELECT COUNT(DISTINCT FID) FROM T_SEC_PRIVACYPOLICYINFO"));
        }

        [Fact]
        public void AgreePrivacyInstall_adds_nothing_where_the_table_holds_a_row()
        {
            var ctx = Host.NewDatabase();
            // A single existing policy row, for a user who has no statistics row at all, is enough
            // for the plug-in to add nothing, so the count stays 1 even though user 100 has an
            // agreeing record.
            Host.Execute(ctx, @"INSERT INTO T_BAS_USERPRIVACYSTATICS (FUSERID, FOPERATIONTIME, FVERSION, FISAGREE) VALUES (100, '2022-09-01 10:00:00', 'V1', 1);
                INSERT INTO T_SEC_PRIVACYPOLICYINFO (FID, FUSERID, FVERSION) VALUES (1, 300, 'YS20220901')");

            Host.Run(ctx, new AgreePrivacyInstall());

            Assert.Equal(new[] { "1" }, Host.Rows(ctx, "SELECT COUNT(*) FROM T_SEC_PRIVACYPOLICYINFO"));
        }

        [Fact]
        public void ApmDataLogInitInstaller_adds_the_column_to_the_named_tables_that_exist()
        {
            var ctx = Host.NewDatabase();
            // The map mixes existing tables, NULLs, a table that does not exist, a name with a
            // space, a schema-qualified name and an empty string; only T_LOG_DIFF and
            // T_LOG_DIFFBACK are expected to gain FENTITYOPERATETYPE, so T_LOG_WHOLE, named only
            // in a whole-table column, is left alone, the missing table is skipped without an
            // error, and neither the spaced name nor main.T_LOG_WHOLE is matched.
            Host.Execute(ctx, @"CREATE TABLE T_LOG_WHOLE (FID INT); CREATE TABLE T_LOG_DIFF (FID INT); CREATE TABLE T_LOG_DIFFBACK (FID INT);
                CREATE TABLE ""T_LOG SPACE"" (FID INT);
                INSERT INTO T_APM_DATAMONITORMAP (FWHOLETABLENAME, FDIFFTABLENAME, FWHOLEBACKTABLE, FDIFFBACKTABLE) VALUES
                    ('T_LOG_WHOLE', 'T_LOG_DIFF', NULL, 'T_LOG_DIFFBACK'), (NULL, 'T_LOG_MISSING', NULL, 'T_LOG SPACE'), (NULL, 'main.T_LOG_WHOLE', NULL, '')");

            Host.Run(ctx, new ApmDataLogInitInstaller());

            Assert.Equal(new[] { "T_LOG_DIFF", "T_LOG_DIFFBACK" }, Host.Rows(ctx,
                "SELECT m.name FROM sqlite_master m, pragma_table_info(m.name) p WHERE p.name = 'FENTITYOPERATETYPE' ORDER BY m.name"));
            // A second run must change nothing, so a column that already exists is not added
            // again.
            var afterFirstRun = Host.Dump(ctx);
            Host.Run(ctx, new ApmDataLogInitInstaller());
            Assert.Equal(afterFirstRun, Host.Dump(ctx));
        }

        [Fact]
        public void BDEmpinfoStaffStatusInstaller_copies_the_staff_statuses()
        {
            var ctx = Host.NewDatabase();
            // Staff 1's temp row has NULL statuses and staff 2's temp row holds values that differ
            // from T_BD_STAFF; both are expected to end with the staff table's values, so existing
            // values are overwritten and not only filled in.
            Host.Execute(ctx, @"INSERT INTO T_BD_STAFF (FSTAFFID, FFORBIDSTATUS, FDOCUMENTSTATUS) VALUES (1, 'A', 'C'), (2, 'B', 'A');
                INSERT INTO T_BD_STAFFTEMP (FSTAFFID, FSTAFFFORBIDSTATUS, FSTAFFDOCUMENTSTATUS) VALUES (1, NULL, NULL), (2, 'A', 'C')");

            Host.Run(ctx, new BDEmpinfoStaffStatusInstaller());

            Assert.Equal(new[] { "1|A|C", "2|B|A" }, Host.Rows(ctx, "SELECT * FROM T_BD_STAFFTEMP ORDER BY FSTAFFID"));
        }

        [Fact]
        public void ForgetPwdProcessInstaller_deletes_the_rows_with_a_phone_or_a_mail()
        {
            var ctx = Host.NewDatabase();
            // Both tables get the same three rows: a phone with a blank mail, a mail with a blank
            // phone, and both blank, where blank is a single space.
            foreach (var table in new[] { "T_BAS_FORGETPWDTOKEN", "T_BAS_FORGETPWDUSER" })
            {
                Host.Execute(ctx, $"INSERT INTO {table} (FPHONE, FMAIL) VALUES ('13800000000', ' '), (' ', 'a@example.com'), (' ', ' ')");
            }

            Host.Run(ctx, new ForgetPwdProcessInstaller());

            // Only the rows with both fields blank survive, one per table, so two ' | ' rows are
            // expected; UNION ALL keeps both instead of merging the duplicates.
            Assert.Equal(new[] { " | ", " | " }, Host.Rows(ctx, "SELECT * FROM T_BAS_FORGETPWDTOKEN UNION ALL SELECT * FROM T_BAS_FORGETPWDUSER"));
        }

        [Fact]
        public void IscServerInstaller_adds_FDBID_holding_the_DBId_once()
        {
            var ctx = Host.NewDatabase();
            Host.Execute(ctx, "INSERT INTO T_BOS_ISCCQSERVER (FID) VALUES (1)");

            Host.Run(ctx, new IscServerInstaller());

            // Host.NewDatabase sets DBId to the database file's name without extension, which is
            // different for each test, so the expected value is built from ctx.DBId.
            Assert.Equal(new[] { "1|" + ctx.DBId }, Host.Rows(ctx, "SELECT FID, FDBID FROM T_BOS_ISCCQSERVER"));
            // A second run must change nothing, so neither the column nor its value is written
            // twice.
            var afterFirstRun = Host.Dump(ctx);
            Host.Run(ctx, new IscServerInstaller());
            Assert.Equal(afterFirstRun, Host.Dump(ctx));
        }

        [Fact]
        public void IscServerInstaller_on_the_management_centre_database_adds_FDBID_only()
        {
            // On the Center category the column is still expected to be added, but the row's FDBID
            // reads as a single space instead of the DBId.
            var ctx = Host.NewDatabase(Context.DataBaseCategory.Center);
            Host.Execute(ctx, "INSERT INTO T_BOS_ISCCQSERVER (FID) VALUES (1)");

            Host.Run(ctx, new IscServerInstaller());

            Assert.Equal(new[] { "1| " }, Host.Rows(ctx, "SELECT FID, FDBID FROM T_BOS_ISCCQSERVER"));
        }

        [Fact]
        public void SimplePassportInstall_inserts_record_101_with_an_encrypted_secret_once()
        {
            var ctx = Host.NewDatabase();

            Host.Run(ctx, new SimplePassportInstall());

            // Exactly one row is expected, split into FID, app id, validity and secret.
            var row = Assert.Single(Host.Rows(ctx, "SELECT FID, FAPPID, FVALIDITYTIME, FAPPSECRET FROM T_SEC_SIMPLEPASSPORT")).Split('|');
            Assert.Equal(new[] { "101", "DataView", "10" }, row.Take(3));
            // The AESEncryptor writes a 16-byte IV followed by whole 16-byte CBC blocks, so 48
            // decoded bytes are the IV plus two blocks; under the default PKCS7 padding that fits
            // a plain secret of 16 to 31 UTF-8 bytes.
            Assert.Equal(48, Convert.FromBase64String(row[3]).Length);
            // A second run must not insert record 101 again or replace its secret.
            var afterFirstRun = Host.Dump(ctx);
            Host.Run(ctx, new SimplePassportInstall());
            Assert.Equal(afterFirstRun, Host.Dump(ctx));
        }

        [Fact]
        public void EncodeStorageServiceInfoInstaller_encodes_the_plain_configurations_once()
        {
            var ctx = Host.NewDatabase();
            // Only row 1 holds a ConfigMetadata element; row 2 holds other XML and row 3 NULL, and
            // both are expected to stay as they were.
            Host.Execute(ctx, @"INSERT INTO t_meta_storageservice (FID, FKERNELXML) VALUES
                (1, '<ConfigMetadata><Key>secret</Key></ConfigMetadata>'), (2, '<Other />'), (3, NULL)");

            Host.Run(ctx, new EncodeStorageServiceInfoInstaller());

            var rows = Host.Rows(ctx, "SELECT FID, FKERNELXML FROM t_meta_storageservice ORDER BY FID");
            // The plain configuration is expected to be replaced by a single xml element whose
            // text is nothing but Base64 characters.
            Assert.Matches(new Regex("^1\\|<xml>[A-Za-z0-9+/=]+</xml>$"), rows[0]);
            // Row 3 reads '3|' because Host.Rows turns NULL into an empty string.
            Assert.Equal(new[] { "2|<Other />", "3|" }, rows.Skip(1));
            // A second run must leave the encoded row as it is, so the encoded text is not encoded
            // again.
            var afterFirstRun = Host.Dump(ctx);
            Host.Run(ctx, new EncodeStorageServiceInfoInstaller());
            Assert.Equal(afterFirstRun, Host.Dump(ctx));
        }

        [Fact]
        public void CreatePrimaryKeyInstaller_makes_the_six_keys_and_a_second_run_logs_each_failure()
        {
            var ctx = Host.NewDatabase();

            Host.Run(ctx, new CreatePrimaryKeyInstaller());

            // The six keys are listed by name with the table each sits on, sorted by name, which
            // in this case is also the order of the tables.
            Assert.Equal(new[]
            {
                "PK_T_ASC_PROCINSTLOCKER|T_ASC_PROCINSTLOCKER", "PK_T_BOS_BACKDATAPLUGIN_L|T_BOS_BACKDATAPLUGIN_L",
                "PK_T_BOS_BACKDATARULEPLUGIN|T_BOS_BACKDATARULEPLUGIN", "PK_T_BOS_BACKDATARULEPLUGIN_L|T_BOS_BACKDATARULEPLUGIN_L",
                "PK_T_BOS_BACKDATARULEREL_L|T_BOS_BACKDATARULEREL_L", "PK_T_WF_QUICKAUDITLOG|T_WF_QUICKAUDITLOG"
            }, Host.Rows(ctx, "SELECT name, tbl_name FROM sqlite_master WHERE name LIKE 'PK%' ORDER BY name"));
            // The keys already exist, so the second run fails once for each of the six and is
            // expected to log one ERROR line with the primary key repair error text per key; the
            // test passing also shows that no failure escapes Host.Run.
            var log = Host.Run(ctx, new CreatePrimaryKeyInstaller());
            Assert.Equal(6, Regex.Matches(log, "ERROR .*primary key repair error").Count);
        }

        [Fact]
        public void CreateMultiApprovalColumnsInstaller_adds_the_missing_columns_to_the_tables_with_FID()
        {
            var ctx = Host.NewDatabase();
            Host.Execute(ctx, MultiApprovalTables);

            var log = Host.Run(ctx, new CreateMultiApprovalColumnsInstaller());

            // The three tables with FID are expected to end with FID, FASCPROCINSTSTATE and
            // FRECEIVERNAMES, while T_MA_NOFID, which lacks FID, keeps FENTRYID alone.
            Assert.Equal(new[]
            {
                "T_MA_DONE|FID,FASCPROCINSTSTATE,FRECEIVERNAMES", "T_MA_HALF|FID,FASCPROCINSTSTATE,FRECEIVERNAMES",
                "T_MA_NEW|FID,FASCPROCINSTSTATE,FRECEIVERNAMES", "T_MA_NOFID|FENTRYID"
            }, Host.Rows(ctx, "SELECT m.name, group_concat(p.name) FROM sqlite_master m, pragma_table_info(m.name) p WHERE m.name LIKE 'T_MA_%' GROUP BY m.name"));
            // T_MA_DONE already had FRECEIVERNAMES and the log is expected to name it, while
            // holding no 'Error', so a column that is already there is not treated as a failure.
            Assert.Contains("FRECEIVERNAMES of T_MA_DONE", log);
            Assert.DoesNotContain("Error", log);
        }
    }
}
