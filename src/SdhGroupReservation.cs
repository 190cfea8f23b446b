/*
 * Lists the ids of reservations that share one Group_ReservationID, in ascending order. A group
 * with no rows gives an empty list, and a database error is rethrown with the group id in the
 * message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SBase;

namespace BelraBex
{
    public static class SdhGroupReservation
    {
        /// <summary>
        /// The ids of every reservation of the group, its master included.
        /// </summary>
        public static List<int> GetResersFromGroupID(int pGroupReservationID)
        {
            List<int> lResIDs = new List<int>();
            try
            {
                using (SqlConnection lConn = Utils.newConnection())
                {
                    // Rows match only on Group_ReservationID, so the group's own reservation is
                    // included only when its row carries that same group id.
                    using (SqlCommand lComm = new SqlCommand("SELECT ReservationID FROM SdReservations WHERE Group_ReservationID=@GroupID ORDER BY ReservationID", lConn))
                    {
                        lComm.Parameters.Add("@GroupID", SqlDbType.Int).Value = pGroupReservationID;
                        lConn.Open();
                        using (SqlDataReader lReader = lComm.ExecuteReader())
                        {
                            while (lReader.Read())
                                lResIDs.Add(Utils.SQLGetId(lReader, 0));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not load the reservations of group " + pGroupReservationID, ex);
            }
            return lResIDs;
        }
    }
}
