using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Diagnostics;

namespace SBase
{
    /// <summary>
    /// Shared database helpers: every caller opens its own connection from newConnection() and
    /// reads and writes values through the SQL* helpers.
    /// </summary>
    public static class Utils
    {
        public enum LogType { Error, SqlError, POS, All, DataError, FatalInternalError }

        #region Properties

        private static string mConnectionString = string.Empty;
        /// <summary>
        /// The SQL Server connection string every new connection uses; the program sets it once
        /// at start.
        /// </summary>
        public static string ConnectionString
        {
            get { return mConnectionString; }
            set { mConnectionString = value; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// A new, closed connection on the configured connection string.
        /// </summary>
        public static SqlConnection newConnection()
        {
            return new SqlConnection(mConnectionString);
        }

        public static string SQLBoolean(bool pValue)
        {
            return pValue ? "1" : "0";
        }

        /// <summary>
        /// Ids of zero or below are stored as NULL.
        /// </summary>
        public static object SQLSetIdParm(int pID)
        {
            if (pID <= 0)
                return DBNull.Value;
            return pID;
        }

        public static string SQLSetIdStr(int pID)
        {
            if (pID <= 0)
                return "NULL";
            return pID.ToString();
        }

        /// <summary>
        /// A date that is not set, or lies outside the SQL Server datetime range, is stored as NULL.
        /// </summary>
        public static object SQLSetDateTimeParm(DateTime pDate)
        {
            if (pDate < SqlDateTime.MinValue.Value || pDate > SqlDateTime.MaxValue.Value)
                return DBNull.Value;
            return pDate;
        }

        public static int SQLGetId(SqlDataReader pReader, int pIndex)
        {
            if (pReader.IsDBNull(pIndex))
                return -1;
            return Convert.ToInt32(pReader.GetValue(pIndex));
        }

        public static long SQLGetLongId(SqlDataReader pReader, int pIndex)
        {
            if (pReader.IsDBNull(pIndex))
                return -1;
            return Convert.ToInt64(pReader.GetValue(pIndex));
        }

        public static string SQLGetString(SqlDataReader pReader, int pIndex)
        {
            if (pReader.IsDBNull(pIndex))
                return string.Empty;
            return Convert.ToString(pReader.GetValue(pIndex));
        }

        public static decimal SQLGetDecimal(SqlDataReader pReader, int pIndex)
        {
            if (pReader.IsDBNull(pIndex))
                return 0;
            return Convert.ToDecimal(pReader.GetValue(pIndex));
        }

        /// <summary>
        /// NULL reads as the SQL minimum date, which callers compare against.
        /// </summary>
        public static DateTime SQLGetDateTime(SqlDataReader pReader, int pIndex)
        {
            if (pReader.IsDBNull(pIndex))
                return SqlDateTime.MinValue.Value;
            return pReader.GetDateTime(pIndex);
        }

        /// <summary>
        /// Writes the failure, with its inner exceptions, to the trace listeners the program has
        /// configured.
        /// </summary>
        public static void WriteLog(Exception pException, LogType pLogType)
        {
            Trace.TraceError(pLogType.ToString() + ": " + pException.ToString());
        }

        #endregion
    }
}
