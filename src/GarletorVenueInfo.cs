using System;
using System.Data;
using System.Data.SqlClient;
using SBase;

namespace BelraBex
{
    /// <summary>
    /// The settings of one venue: its times of arrival and departure, its check-out rules and its
    /// default rate.
    /// </summary>
    public class GarletorVenueInfo
    {
        public int VenueID { get { return mVenueID; } set { mVenueID = value; } }
        public TimeSpan TimeArrive { get { return mTimeArrive; } set { mTimeArrive = value; } }
        public TimeSpan TimeDepart { get { return mTimeDepart; } set { mTimeDepart = value; } }
        public bool ManageByInvoiceControl { get { return mManageByInvoiceControl; } set { mManageByInvoiceControl = value; } }
        public bool AllowCheckOutWithBalance { get { return mAllowCheckOutWithBalance; } set { mAllowCheckOutWithBalance = value; } }
        public bool AllowCheckOutWithoutInvoice { get { return mAllowCheckOutWithoutInvoice; } set { mAllowCheckOutWithoutInvoice = value; } }
        public int DefaultReservationRateNameID { get { return mDefaultReservationRateNameID; } set { mDefaultReservationRateNameID = value; } }

        private int mVenueID = -1;
        private TimeSpan mTimeArrive;
        private TimeSpan mTimeDepart;
        private bool mManageByInvoiceControl;
        private bool mAllowCheckOutWithBalance;
        private bool mAllowCheckOutWithoutInvoice;
        private int mDefaultReservationRateNameID = -1;

        /// <summary>
        /// Counts the active reservations on the product whose stay, from the arrival time on its
        /// arrival date to the departure time on its departure date, overlaps the period from
        /// pTimeArrive on pFromDate to pTimeDepart on pToDate.
        /// </summary>
        public int CountReservationsOnProduct(DateTime pFromDate, DateTime pToDate, TimeSpan pTimeArrive, TimeSpan pTimeDepart, int pProductID)
        {
            try
            {
                using (SqlConnection lConn = Utils.newConnection())
                {
                    // Both sides take the same times, so they are moved onto the dates compared.
                    using (SqlCommand lComm = new SqlCommand("SELECT COUNT(*) FROM SdReservations WHERE ProductID=@ProductID AND IsActive=" + Utils.SQLBoolean(true) +
                        " AND DateArrival<@ToDate AND DateDepart>@FromDate", lConn))
                    {
                        lComm.Parameters.Add("@ProductID", SqlDbType.Int).Value = pProductID;
                        lComm.Parameters.Add("@FromDate", SqlDbType.DateTime).Value = pFromDate.Date + pTimeArrive - pTimeDepart;
                        lComm.Parameters.Add("@ToDate", SqlDbType.DateTime).Value = pToDate.Date + pTimeDepart - pTimeArrive;
                        lConn.Open();
                        return (int)lComm.ExecuteScalar();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not count the reservations on product " + pProductID, ex);
            }
        }
    }
}
