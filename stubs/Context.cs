// Stand-in for the installer host: the context that the host hands to each plug-in.
namespace Kingdee.BOS
{
    public class Context
    {
        /// <summary>
        /// 0, unnamed, is a business database; the management-centre database goes under four names.
        /// </summary>
        public enum DataBaseCategory
        {
            AdminDatabase = 1,
            Center = 1,
            Center_DB = 1,
            AdministrativeCenter = 1,
            MSSQLSERVER = 2
        }

        public string DBId { get; set; }

        public string DataCenterName { get; set; }

        public DatabaseType DatabaseType { get; set; }

        public DataBaseCategory DatabaseCategory { get; set; }

        /// <summary>
        /// The SQLite connection string of this database (own).
        /// </summary>
        public string ConnectionString { get; set; }
    }

    /// <summary>
    /// 0, unnamed, is the stand-in's SQLite database.
    /// </summary>
    public enum DatabaseType
    {
        SqlServer = 1,
        MicrosoftSQLServer = 1,
        Oracle = 2,
        KDORACLE = 2,
        Sybase = 3,
        SybaseIQ = 4,
        Mysql = 5,
        DM = 6
    }
}
