/*
 * Gives the next id for a table name. One batch raises LastValue by one and reads it back on the
 * same connection: stored 41 becomes 42, and 42 is returned. When no row matches the name, a row
 * starting at 1 is inserted, so any table's first id is 1. Errors are rethrown with the table name
 * in the message.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace SBase
{
    /// <summary>
    /// Hands out ids per table from counters kept in GarletorSequences, so ids survive a restart.
    /// </summary>
    public static class GarletorSequence
    {
        public static int GetNextValue(string pTableName)
        {
            try
            {
                using (SqlConnection lConn = Utils.newConnection())
                {
                    lConn.Open();
                    using (SqlCommand lComm = new SqlCommand("UPDATE GarletorSequences SET LastValue=LastValue+1 WHERE TableName=@TableName;" +
                        "SELECT LastValue FROM GarletorSequences WHERE TableName=@TableName", lConn))
                    {
                        lComm.Parameters.Add("@TableName", SqlDbType.NVarChar, 100).Value = pTableName;
                        // The UPDATE yields no result set, so ExecuteScalar returns the SELECT's
                        // value, or null when no row has this table name.
                        object lValue = lComm.ExecuteScalar();
                        if (lValue != null && lValue != DBNull.Value)
                            return Convert.ToInt32(lValue);
                    }
                    // The first id of a table starts its counter.
                    using (SqlCommand lComm = new SqlCommand("INSERT INTO GarletorSequences (TableName, LastValue) VALUES (@TableName, 1)", lConn))
                    {
                        lComm.Parameters.Add("@TableName", SqlDbType.NVarChar, 100).Value = pTableName;
                        lComm.ExecuteNonQuery();
                        return 1;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not get the next id for " + pTableName, ex);
            }
        }
    }
}
