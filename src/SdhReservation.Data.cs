/*
 * Holds a reservation's fields and loads them. The id constructor and LoadReservations both go
 * through load. load runs the given query text, reads each row by column position, and then, on
 * the same connection, fills each reservation's guests from SxReservationContacts joined to the
 * contacts table. The id constructor copies the first row found into itself, so an unknown id
 * leaves the defaults: -1 ids and an empty guest list. Failures are rethrown wrapped.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SBase;
using Enums;

namespace BelraBex
{
    /// <summary>
    /// The reservation itself: its fields as getQueryString reads them, and its guests.
    /// </summary>
    public partial class SdhReservation
    {
        #region Properties

        public int ReservationID { get { return mReservationID; } set { mReservationID = value; } }
        public ReservationStatus ReservationStatusID { get { return mReservationStatusID; } set { mReservationStatusID = value; } }
        public DateTime DateArrival { get { return mDateArrival; } set { mDateArrival = value; } }
        public DateTime DateDeparture { get { return mDateDeparture; } set { mDateDeparture = value; } }
        public int OtherAccID { get { return mOtherAccID; } set { mOtherAccID = value; } }
        public int ProductID { get { return mProductID; } set { mProductID = value; } }
        public int GroupReservationFolio { get { return mGroupReservationFolio; } set { mGroupReservationFolio = value; } }
        public decimal CurrencyRate { get { return mCurrencyRate; } set { mCurrencyRate = value; } }
        public DateTime CurrencyDateTime { get { return mCurrencyDateTime; } set { mCurrencyDateTime = value; } }
        public bool ExcludeLocalPricePDF { get { return mExcludeLocalPricePDF; } set { mExcludeLocalPricePDF = value; } }
        public List<GarletorContact> Contacts { get { return mContacts; } set { mContacts = value; } }

        /// <summary>
        /// -1 marks an id that is not set. Contacts starts as an empty list, so it is not null on a
        /// new reservation.
        /// </summary>
        private int mReservationID = -1;
        private ReservationStatus mReservationStatusID;
        private DateTime mDateArrival;
        private DateTime mDateDeparture;
        private int mOtherAccID = -1;
        private int mProductID = -1;
        private int mGroupReservationFolio = -1;
        private decimal mCurrencyRate;
        private DateTime mCurrencyDateTime;
        private bool mExcludeLocalPricePDF;
        private List<GarletorContact> mContacts = new List<GarletorContact>();

        #endregion

        public SdhReservation()
        {
        }

        /// <summary>
        /// Loads the reservation; one that does not exist leaves ReservationID at -1.
        /// </summary>
        public SdhReservation(int pResID)
        {
            // No parameters are bound here, so the text from selectQueryString must not refer to
            // any.
            List<SdhReservation> lFound = load(selectQueryString(pResID), new List<DBParam>());
            // When several rows come back, only the first is copied.
            if (lFound.Count > 0)
                copyFrom(lFound[0]);
        }

        #region Methods

        /// <summary>
        /// The reservations that getQueryString() followed by pWhere selects, each with its guests.
        /// </summary>
        public List<SdhReservation> LoadReservations(string pWhere, List<DBParam> pParams)
        {
            // pWhere is appended straight after getQueryString's text, so it must continue that
            // SQL, for example " WHERE ReservationID=@ID" with @ID given in pParams. Values belong
            // in pParams, not in the string. The instance this is called on is neither read nor
            // changed.
            return load(getQueryString() + pWhere, pParams);
        }

        /// <summary>
        /// Copies field by field. The contacts list is shared with pRes, not cloned.
        /// </summary>
        private void copyFrom(SdhReservation pRes)
        {
            mReservationID = pRes.mReservationID;
            mReservationStatusID = pRes.mReservationStatusID;
            mDateArrival = pRes.mDateArrival;
            mDateDeparture = pRes.mDateDeparture;
            mOtherAccID = pRes.mOtherAccID;
            mProductID = pRes.mProductID;
            mGroupReservationFolio = pRes.mGroupReservationFolio;
            mCurrencyRate = pRes.mCurrencyRate;
            mCurrencyDateTime = pRes.mCurrencyDateTime;
            mExcludeLocalPricePDF = pRes.mExcludeLocalPricePDF;
            mContacts = pRes.mContacts;
        }

        private static List<SdhReservation> load(string pSQL, List<DBParam> pParams)
        {
            List<SdhReservation> lReservations = new List<SdhReservation>();
            try
            {
                using (SqlConnection lConn = Utils.newConnection())
                {
                    lConn.Open();
                    using (SqlCommand lComm = new SqlCommand(pSQL, lConn))
                    {
                        // A null list means the query runs with no parameters.
                        if (pParams != null)
                        {
                            foreach (DBParam lParam in pParams)
                                lComm.Parameters.Add(lParam.Name, lParam.DBType).Value = lParam.Value;
                        }
                        using (SqlDataReader lReader = lComm.ExecuteReader())
                        {
                            // Positions as in getQueryString.
                            while (lReader.Read())
                            {
                                // Only some columns are read, at fixed positions up to 137, so the
                                // query must return at least 138 columns in this order. Moving one
                                // column shifts every field read after it.
                                lReservations.Add(new SdhReservation()
                                {
                                    mReservationID = Utils.SQLGetId(lReader, 0),
                                    mOtherAccID = Utils.SQLGetId(lReader, 4),
                                    mGroupReservationFolio = Utils.SQLGetId(lReader, 6),
                                    mProductID = Utils.SQLGetId(lReader, 8),
                                    mReservationStatusID = (ReservationStatus)Utils.SQLGetId(lReader, 11),
                                    mDateArrival = Utils.SQLGetDateTime(lReader, 13),
                                    mDateDeparture = Utils.SQLGetDateTime(lReader, 14),
                                    mCurrencyRate = Utils.SQLGetDecimal(lReader, 132),
                                    mCurrencyDateTime = Utils.SQLGetDateTime(lReader, 133),
                                    mExcludeLocalPricePDF = Convert.ToBoolean(lReader.GetValue(137))
                                });
                            }
                        }
                    }
                    // Guests are loaded only after the reader above is disposed, because one
                    // connection without MARS cannot run a second command while a reader is open.
                    // This costs one extra query per reservation.
                    foreach (SdhReservation lRes in lReservations)
                        lRes.mContacts = loadContacts(lConn, lRes.mReservationID);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not load reservations", ex);
            }
            return lReservations;
        }

        /// <summary>
        /// Runs on the caller's open connection and leaves it open. Any exception escapes to load's
        /// catch.
        /// </summary>
        private static List<GarletorContact> loadContacts(SqlConnection pConn, int pResID)
        {
            List<GarletorContact> lContacts = new List<GarletorContact>();
            // Guests come back in ContactID order. A link row whose contact does not exist is
            // dropped by the inner join.
            using (SqlCommand lComm = new SqlCommand("SELECT C.ContactID,C.Firstname,C.Lastname,C.EmailAddress,C.TelNumberCell FROM SxReservationContacts X INNER JOIN " +
                GarletorCache.GetSharedTableName("SdContacts") + " C ON C.ContactID=X.ContactID WHERE X.ReservationID=@ResID ORDER BY C.ContactID", pConn))
            {
                lComm.Parameters.Add("@ResID", SqlDbType.Int).Value = pResID;
                using (SqlDataReader lReader = lComm.ExecuteReader())
                {
                    while (lReader.Read())
                    {
                        lContacts.Add(new GarletorContact()
                        {
                            ContactID = Utils.SQLGetId(lReader, 0),
                            Firstname = Utils.SQLGetString(lReader, 1),
                            Lastname = Utils.SQLGetString(lReader, 2),
                            EmailAddress = Utils.SQLGetString(lReader, 3),
                            TelNumberCell = Utils.SQLGetString(lReader, 4)
                        });
                    }
                }
            }
            return lContacts;
        }

        #endregion
    }
}
