/*
 * Writes one SdActivityLog row per call. The row id comes from GarletorSequence and the date is
 * the local time of the call. The category enum is stored as its integer value, and the
 * reservation and user ids go through Utils.SQLSetIdParm. Any failure, including getting the id,
 * is rethrown wrapped with the original as inner exception.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace SBase
{
    /// <summary>
    /// Records what a user did in SdActivityLog.
    /// </summary>
    public static class GarletorActivityLog
    {
        public static void AddActivity(string pText, Enums.ActivityCategory pCategory, int pReservationID, int pUserID)
        {
            try
            {
                using (SqlConnection lConn = Utils.newConnection())
                {
                    using (SqlCommand lComm = new SqlCommand("INSERT INTO SdActivityLog (ActivityID, ActivityDate, Description, CategoryID, ReservationID, UserID) " +
                        "VALUES (@ActivityID, @ActivityDate, @Description, @CategoryID, @ReservationID, @UserID)", lConn))
                    {
                        // The id is taken on a separate connection before this insert runs. If the
                        // insert then fails, that id is already consumed, and the next call gets
                        // the one after it.
                        lComm.Parameters.Add("@ActivityID", SqlDbType.Int).Value = GarletorSequence.GetNextValue("SdActivityLog");
                        lComm.Parameters.Add("@ActivityDate", SqlDbType.DateTime).Value = DateTime.Now;
                        lComm.Parameters.Add("@Description", SqlDbType.NVarChar).Value = pText;
                        lComm.Parameters.Add("@CategoryID", SqlDbType.Int).Value = (int)pCategory;
                        lComm.Parameters.Add("@ReservationID", SqlDbType.Int).Value = Utils.SQLSetIdParm(pReservationID);
                        lComm.Parameters.Add("@UserID", SqlDbType.Int).Value = Utils.SQLSetIdParm(pUserID);
                        // Opened only after the id lookup has finished, so this method never holds
                        // two connections at once.
                        lConn.Open();
                        lComm.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not add the activity", ex);
            }
        }
    }
}
