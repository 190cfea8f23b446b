/*
 * Sets a currency rate, dated today, on one reservation or on every reservation in its group. A
 * single UPDATE does this and also writes the reservation's ExcludeLocalPricePDF flag to the same
 * rows. Success means at least one row changed.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Linq;
using SBase;

namespace BelraBex
{
    public class ApplyExchangeRate
    {
        /// <summary>
        /// The ref reservation gets the new rate and date in memory before any database work. It
        /// keeps them even when the group list is empty and false is returned, or when the update
        /// throws.
        /// </summary>
        public static bool SaveRateToReservation(ref SdhReservation pRes, bool pWholeGroup, decimal pRate)
        {
            string strSQL = string.Empty;
            bool success;
            string resListStr = string.Empty;
            SqlConnection conn = Utils.newConnection();
            List<int> resList;
            pRes.CurrencyRate = pRate;
            pRes.CurrencyDateTime = DateTime.Now.Date;

            if(!pWholeGroup)
            {
                resList = new List<int>();
                resList.Add(pRes.ReservationID);
            }
            else
            {
                // In group mode, the IDs are resolved from the reservation's
                // GroupReservationFolio.
                resList = SdhGroupReservation.GetResersFromGroupID(pRes.GroupReservationFolio);
            }
            if (resList.Count <= 0) return false;
            try
            {
                // The IDs are ints joined into the IN list, for example "12,15,18" for three
                // reservations.
                resListStr = String.Join(",", resList.Select(x => x.ToString()).ToArray<string>());
                strSQL = "UPDATE SdReservations SET CurrencyRate=@CurrRate,CurrencyDateTime=@CurrDate,ExcludeLocalPricePDF=" + Utils.SQLBoolean(pRes.ExcludeLocalPricePDF) + " WHERE ReservationID IN (" + resListStr + ")";
                conn.Open();
                SqlCommand cmd = new SqlCommand(strSQL, conn);
                cmd.Parameters.Add("@CurrDate", SqlDbType.DateTime).Value = DateTime.Now.Date;
                cmd.Parameters.Add("@CurrRate", SqlDbType.Decimal).Value = pRes.CurrencyRate;
                success = cmd.ExecuteNonQuery() > 0;
                conn.Close();
            }
            catch(Exception Ex)
            {
                conn.Close();
                throw new Exception("Could not ApplyExchangeRate for ReservationIDs(" + resListStr + "), Rate=" + pRate,Ex);
            }
            finally
            {
                // Closing again here is harmless after an earlier Close, because the state check
                // skips a connection that is already closed.
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
                

            return success;
        }
    }
}
