namespace UsabilityStudio.Classes
{
    using System;
    using System.Data;
    using System.Data.SQLite;
    using System.IO;
    using System.Management;
    using System.Web;
    using System.Windows;
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using UsabilityStudio.ServiceClasses;

    /// <summary>
    /// Thin wrapper around one SQLite connection. Statements run as raw SQL text, and the last
    /// select's rows live in a shared DataSet.
    /// </summary>
    public class SQLiteDb
    {
        #region Fields

        /// <summary>
        /// Defines the _sqliteConn.
        /// </summary>
        private SQLiteConnection _sqliteConn = new SQLiteConnection();

        /// <summary>
        /// Defines the _pathToDB.
        /// </summary>
        private string _pathToDB = string.Empty;

        /// <summary>
        /// Defines the _lastError.
        /// </summary>
        private string _lastError = string.Empty;

        /// <summary>
        /// Defines the dataSet.
        /// </summary>
        private DataSet dataSet = new DataSet();

        /// <summary>
        /// Defines the _dataTable.
        /// </summary>
        private DataTable _dataTable = new DataTable();

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the SQLiteConn.
        /// </summary>
        public SQLiteConnection SQLiteConn { get => _sqliteConn; set => _sqliteConn = value; }

        /// <summary>
        /// Gets or sets the PathToDB.
        /// </summary>
        public string PathToDB { get => _pathToDB; set => _pathToDB = value; }

        /// <summary>
        /// Gets or sets the LastError.
        /// </summary>
        public string LastError { get => _lastError; set => _lastError = value; }

        /// <summary>
        /// Gets the Table.
        /// </summary>
        public DataTable Table
        {
            get
            {
                return _dataTable;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The OpenDatabase.
        /// </summary>
        /// <param name="dbName">The dbName<see cref="string"/>.</param>
        public void OpenDatabase(string dbName)
        {
            PathToDB = dbName;
            // Changes the process-wide working directory to the database folder, which affects
            // every relative path used elsewhere; a bare file name with no directory leaves it as
            // it is.
            if ("" != Path.GetDirectoryName(PathToDB))
                Directory.SetCurrentDirectory(Path.GetDirectoryName(PathToDB));
            SQLiteConn.ConnectionString = "Data Source=" + PathToDB + ";Version=3;";
            // Opening a path that does not exist creates a new empty database file.
            SQLiteConn.Open();
        }

        /// <summary>
        /// The ExecuteSqlCommand.
        /// </summary>
        /// <param name="sqlStr">The sqlStr<see cref="string"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public bool ExecuteSqlCommand(string sqlStr)
        {
            SQLiteCommand m_Cmd;
            m_Cmd = new SQLiteCommand(sqlStr, SQLiteConn);
            // LastError is cleared but never set; failures come out as exceptions.
            LastError = string.Empty;
            using (m_Cmd)
                m_Cmd.ExecuteNonQuery();
            return true;
        }

        /// <summary>
        /// The ExecuteSqlSelect.
        /// </summary>
        /// <param name="sqlStr">The sqlStr<see cref="string"/>.</param>
        /// <returns>The <see cref="DataTable"/>.</returns>
        public DataTable ExecuteSqlSelect(string sqlStr)
        {
            SQLiteCommand m_Cmd;
            m_Cmd = new SQLiteCommand(sqlStr, SQLiteConn);
            SQLiteDataAdapter da;
            da = new SQLiteDataAdapter(m_Cmd);
            LastError = string.Empty;
            // Reset clears the earlier result, and the returned table belongs to the shared
            // DataSet, so the next select replaces it. The command and the adapter are disposed
            // once the rows are read.
            dataSet.Reset();
            using (m_Cmd)
            using (da)
                da.Fill(dataSet);
            // Only the first result set is returned; Table is never updated by this method.
            return dataSet.Tables[0];
        }

        /// <summary>
        /// The Close.
        /// </summary>
        public void Close()
        {
            SQLiteConn.Close();
        }

        #endregion
    }
}
