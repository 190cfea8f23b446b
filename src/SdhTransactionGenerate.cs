using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SBase;
using BelraBex;

namespace GarletorReceipting
{
    /// <summary>
    /// What to charge for one reservation's room, and to whom.
    /// </summary>
    public class ChargeInfo
    {
        public int ProductID;
        public int RateNameID;
        public short Adults;
        public short Child1;
        public short Child2;
        public short Child3;
        public int ConfResID;
        public int CustomRateID;
        public DateTime DateArrival;
        public DateTime DateDeparture;
        public bool IsConfRoom;
        public int Original_ReservationID;
        public int ChargeTo_ReservationID;
        public int ChargeTo_AccountID;
        /// <summary>
        /// Only a charge with DoSave set and IsQuote clear is written; otherwise it is priced only.
        /// </summary>
        public bool DoSave;
        public bool IsQuote;
        public bool IsTempStorage;
    }

    /// <summary>
    /// Posts room charges: one a night, at the nightly price of the reservation's rate for its room.
    /// </summary>
    public class SdhTransactionGenerate
    {
        private bool mUpToToday;

        /// <summary>
        /// pUpToToday: nights after today are not charged yet.
        /// </summary>
        public SdhTransactionGenerate(bool pUpToToday)
        {
            mUpToToday = pUpToToday;
        }

        /// <summary>
        /// Charges each night from arrival to the night before departure, to ChargeTo_ReservationID
        /// and ChargeTo_AccountID (the guest when there is no account), with the original
        /// reservation as TransferedFrom_ReservationID. pSkipChargedNights: a night that has a charge for
        /// the room already is passed over. pChargeZeroRates: a rate of zero is posted too. Returns
        /// the amount charged.
        /// </summary>
        public decimal ChargeReservation(ChargeInfo pCharge, int pActiveUserID, bool pSkipChargedNights, bool pChargeZeroRates)
        {
            decimal lTotal = 0;
            try
            {
                decimal lPrice = getNightlyPrice(pCharge);
                if (GarletorCache.IsZero(lPrice) && !pChargeZeroRates)
                    return 0;

                List<DateTime> lCharged = pSkipChargedNights ? getChargedNights(pCharge.Original_ReservationID, pCharge.ProductID) : new List<DateTime>();
                for (DateTime lNight = pCharge.DateArrival.Date; lNight < pCharge.DateDeparture.Date; lNight = lNight.AddDays(1))
                {
                    if (mUpToToday && lNight > DateTime.Today)
                        break;
                    if (lCharged.Contains(lNight))
                        continue;
                    if (pCharge.DoSave && !pCharge.IsQuote)
                        postCharge(pCharge, lNight, lPrice, pActiveUserID);
                    lTotal += lPrice;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not charge reservation " + pCharge.Original_ReservationID, ex);
            }
            return lTotal;
        }

        /// <summary>
        /// The custom rate when one is set, else the price of the rate name for the room; 0 when
        /// there is none.
        /// </summary>
        private static decimal getNightlyPrice(ChargeInfo pCharge)
        {
            if (pCharge.CustomRateID > 0)
                return Convert.ToDecimal(GarletorCache.LookupValue("SELECT Price FROM SdCustomRates WHERE CustomRateID=@ID", pCharge.CustomRateID, "Could not load the custom rate"));

            using (SqlConnection lConn = Utils.newConnection())
            {
                using (SqlCommand lComm = new SqlCommand("SELECT Price FROM GarletorRates WHERE RateNameID=@RateNameID AND ProductID=@ProductID", lConn))
                {
                    lComm.Parameters.Add("@RateNameID", SqlDbType.Int).Value = pCharge.RateNameID;
                    lComm.Parameters.Add("@ProductID", SqlDbType.Int).Value = pCharge.ProductID;
                    lConn.Open();
                    object lPrice = lComm.ExecuteScalar();
                    return (lPrice == null || lPrice == DBNull.Value) ? 0 : (decimal)lPrice;
                }
            }
        }

        /// <summary>
        /// The nights that have an uncancelled, non-zero charge for the reservation's own product,
        /// whatever that product's type.
        /// </summary>
        private static List<DateTime> getChargedNights(int pReservationID, int pProductID)
        {
            List<DateTime> lNights = new List<DateTime>();
            using (SqlConnection lConn = Utils.newConnection())
            {
                using (SqlCommand lComm = new SqlCommand("SELECT DateEffective FROM SdTransactions " +
                    "WHERE ProductID=@ProductID AND Amount<>0 AND Cancel_TransactionID IS NULL AND TransferedFrom_ReservationID=@ResID", lConn))
                {
                    lComm.Parameters.Add("@ResID", SqlDbType.Int).Value = pReservationID;
                    lComm.Parameters.Add("@ProductID", SqlDbType.Int).Value = pProductID;
                    lConn.Open();
                    using (SqlDataReader lReader = lComm.ExecuteReader())
                    {
                        while (lReader.Read())
                            lNights.Add(Utils.SQLGetDateTime(lReader, 0).Date);
                    }
                }
            }
            return lNights;
        }

        private static void postCharge(ChargeInfo pCharge, DateTime pNight, decimal pPrice, int pActiveUserID)
        {
            string lContactSQL = (pCharge.ChargeTo_AccountID > 0) ? "NULL" : "(SELECT ContactID FROM SdReservations WHERE ReservationID=@ReservationID)";
            using (SqlConnection lConn = Utils.newConnection())
            {
                using (SqlCommand lComm = new SqlCommand("INSERT INTO SdTransactions (TransactionID,ReservationID,ContactID,AccountID,ProductID,Amount,DateEffective,DateCreated," +
                    "TransferedFrom_ReservationID,Conf_ReservationID,VenueID,Description,UserID) VALUES (@TransactionID,@ReservationID," + lContactSQL +
                    ",@AccountID,@ProductID,@Amount,@DateEffective,@DateCreated,@FromReservationID,@ConfReservationID,@VenueID,@Description,@UserID)", lConn))
                {
                    lComm.Parameters.Add("@TransactionID", SqlDbType.Int).Value = GarletorSequence.GetNextValue("SdTransactions");
                    lComm.Parameters.Add("@ReservationID", SqlDbType.Int).Value = Utils.SQLSetIdParm(pCharge.ChargeTo_ReservationID);
                    lComm.Parameters.Add("@AccountID", SqlDbType.Int).Value = Utils.SQLSetIdParm(pCharge.ChargeTo_AccountID);
                    lComm.Parameters.Add("@ProductID", SqlDbType.Int).Value = Utils.SQLSetIdParm(pCharge.ProductID);
                    lComm.Parameters.Add("@Amount", SqlDbType.Decimal).Value = pPrice;
                    lComm.Parameters.Add("@DateEffective", SqlDbType.DateTime).Value = pNight;
                    lComm.Parameters.Add("@DateCreated", SqlDbType.DateTime).Value = DateTime.Now;
                    lComm.Parameters.Add("@FromReservationID", SqlDbType.Int).Value = Utils.SQLSetIdParm(pCharge.Original_ReservationID);
                    lComm.Parameters.Add("@ConfReservationID", SqlDbType.Int).Value = Utils.SQLSetIdParm(pCharge.ConfResID);
                    lComm.Parameters.Add("@VenueID", SqlDbType.Int).Value = Utils.SQLSetIdParm(GarletorCache.ActiveVenue.VenueID);
                    lComm.Parameters.Add("@Description", SqlDbType.NVarChar).Value = "Accommodation " + pNight.ToString("yyyy-MM-dd");
                    lComm.Parameters.Add("@UserID", SqlDbType.Int).Value = Utils.SQLSetIdParm(pActiveUserID);
                    lConn.Open();
                    lComm.ExecuteNonQuery();
                }
            }
        }
    }
}
