using Kingdee.BOS.Install.PlugIn;
using Xunit;

namespace InstallPlugIns.Tests
{
    /// <summary>
    /// The plug-ins that work on the database alone.
    /// </summary>
    public class DatabaseJobTests
    {
        [Fact]
        public void WarnMessageProcessInstaller_gives_empty_widths_150()
        {
            var ctx = Host.NewDatabase();
            Host.Execute(ctx, "INSERT INTO T_BAS_WARNDISPLAYENTRY (FENTRYID, FIELDWIDTH) VALUES (1, ''), (2, '80')");

            Host.Run(ctx, new WarnMessageProcessInstaller());

            Assert.Equal(new[] { "1|150", "2|80" }, Host.Rows(ctx, "SELECT FENTRYID, FIELDWIDTH FROM T_BAS_WARNDISPLAYENTRY ORDER BY FENTRYID"));
        }
    }
}
