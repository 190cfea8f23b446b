/*
 * Static helpers that read and update single columns or small sets of rows in the SdReservations
 * table, plus two that build lists and one that creates invoices. Most methods build the SQL text
 * by concatenating integer IDs and the text from Utils.SQLBoolean, open their own connection from
 * Utils.newConnection, run one reader, scalar or non-query, and close the connection again. Errors
 * are wrapped in a new Exception that carries the original as its inner exception, and some paths
 * also log through Utils.WriteLog first. Conference and group bookings are tied together by
 * Conf_ReservationID and Group_ReservationID, which several lookups filter on together with the
 * IsConfRoom, IsConference and IsActive flags. ListReservationsArriving maps rows from an instance
 * LoadReservations call into arrival models, and InvoiceAllPOSHistory turns the rows of a stored
 * procedure into invoices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Data.Common;

using SBase;
using Structs;
using Enums;


namespace BelraBex
{
    public partial class SdhReservation
    {
        #region Custom Partial Functions

        /// <summary>
        /// Set the AutoCancel date.
        /// </summary>
        /// <param name="pResID"> unique ID of the reservation</param>
        /// <param name="pIsAutoCancel"></param>
        /// <returns>Boolean status on the outcome of the procedure</returns>
        public static bool CancelAutoCancelDate(int pResID, bool pIsAutoCancel)
        {
            // Returns true only when the UPDATE touched at least one row, so an unknown
            // ReservationID gives false rather than an exception.
            bool lReturn = false;
            string lSQLStr = string.Empty;

            try
            {
                using (SqlConnection lConn = Utils.newConnection())
                {
                    // One statement writes both columns: the date is always set to the marker
                    // value below, while IsAutoCancel takes whatever pIsAutoCancel holds. The date
                    // goes in as a typed parameter, but the flag and the ID are inlined as text.
                    lSQLStr = "UPDATE SdReservations SET AutoCancelDate=@AutoCancelDate, IsAutoCancel=" + Utils.SQLBoolean(pIsAutoCancel) +
                        " WHERE ReservationID = " + pResID.ToString();

                    lConn.Open();
                    using (SqlCommand lComm = new SqlCommand(lSQLStr, lConn))
                    {
                        // The largest SQL datetime is written as the "no auto-cancel date" marker rather
                        // than NULL, so readers of AutoCancelDate must treat that value as empty.
                        lComm.Parameters.Add("@AutoCancelDate", SqlDbType.DateTime).Value = SqlDateTime.MaxValue.Value;
                        if (lComm.ExecuteNonQuery() > 0)
                           lReturn = true;
                    }
                }
                
            }
            catch (Exception E)
            {
                // Database failures are logged with LogType.All and rethrown wrapped, so the
                // caller never sees false for an error, only for zero affected rows.
                Utils.WriteLog(E, Utils.LogType.All);
                throw new Exception("Could not Update Reservation details", E);
            }

            return lReturn;
        }

        /// <summary>
        /// Get the ID of the first venue product from a venue conference
        /// </summary>
        /// <param name="pReservationID">Reservation ID</param>
        /// <returns></returns>
        public static int GetFirstVenueProductIDFromConference(int pReservationID)
        {
            // Stays -1 when no conference-room row belongs to the given conference. Otherwise it
            // holds the value Utils.SQLGetId reads from the first returned row.
            int lProductID = -1;
            string lSQLStr = string.Empty;
            SqlDataReader lReader;
            SqlConnection lConn = Utils.newConnection();
            try
            {
                // Matches rows flagged as conference rooms whose Conf_ReservationID equals the
                // argument, so pReservationID is the conference's ID and not the room
                // reservation's own ID.
                lSQLStr = "SELECT TOP 1 ProductID FROM SdReservations WHERE IsConfRoom = " + Utils.SQLBoolean(true) +
                    " AND Conf_ReservationID = " + pReservationID.ToString();

                SqlCommand lComm = new SqlCommand(lSQLStr, lConn);
                lConn.Open();
                lReader = lComm.ExecuteReader();
                if (lReader.Read())
                    lProductID = Utils.SQLGetId(lReader, 0);

                lReader.Close();

                // lComm.Connection is the same object as lConn, so this closes the connection
                // opened above.
                lComm.Connection.Close();
            }
            catch (Exception lException)
            {
                // lConn is not in a using block, so the failure path closes it itself before
                // wrapping the error.
                lConn.Close();
                throw new Exception("Could not load the account details", lException);
            }

            return lProductID;
        }

        /// <summary>
        /// Get the name of the person responsible for payment
        /// </summary>
        /// <param name="pResID">Reservation ID</param>
        /// <returns>Person name</returns>
        public static string GetPayRespName(int pResID)
        {
            // Stays empty when the reservation does not exist, when no account matches (the inner
            // join then drops the row) or when the name is NULL.
            string lPayResp = "";
            string lSQLStr = string.Empty;
            SqlDataReader lReader;
            SqlConnection lConn = Utils.newConnection();
            try
            {
                // The payer's name comes from the account linked through Agent_AccountID. The
                // accounts table name is resolved at run time by GarletorCache.GetSharedTableName
                // and aliased A.
                lSQLStr = "SELECT A.Name FROM SdReservations INNER JOIN " + GarletorCache.GetSharedTableName("SdAccounts") + " A ON SdReservations.Agent_AccountID=A.AccountID" +
                    " WHERE ReservationID = " + pResID.ToString();

                SqlCommand lComm = new SqlCommand(lSQLStr, lConn);
                lConn.Open();
                lReader = lComm.ExecuteReader();
                if (lReader.Read())
                    lPayResp = lReader.IsDBNull(0) ? "" : lReader.GetString(0).Trim();
                lReader.Close();

                lComm.Connection.Close();
            }
            catch (Exception lException)
            {
                lConn.Close();
                throw new Exception("Could not load the account details", lException);
            }
            return lPayResp;
        }

        /// <summary>
        /// Returns the booking contact's first and last name joined by one space and trimmed, or an
        /// empty string when the reservation or its contact is not found or the joined value is
        /// NULL.
        /// </summary>
        public static string GetGuestName(int pResID)
        {
            string lGuestName = "";
            string lSQLStr = string.Empty;            
            SqlDataReader lReader;
            SqlConnection lConn = Utils.newConnection();

            try
            {
                // In SQL Server, concatenating with + gives NULL when either part is NULL (the
                // default CONCAT_NULL_YIELDS_NULL setting), so a contact with only one of the two
                // names set comes back as "" rather than as half a name.
                lSQLStr = "SELECT (C.Firstname + ' ' + C.Lastname) FROM SdReservations R" + 
                    " INNER JOIN " + GarletorCache.GetSharedTableName("SdContacts") + 
                    " C ON R.ContactID=C.ContactID WHERE R.ReservationID = " + pResID.ToString();

                SqlCommand lComm = new SqlCommand(lSQLStr, lConn);
                lConn.Open();
                lReader = lComm.ExecuteReader();

                if (lReader.Read())
                    lGuestName = lReader.IsDBNull(0) ? "" : lReader.GetString(0).Trim();

                lReader.Close();
                lComm.Connection.Close();
            }
            catch (Exception lException)
            {
                lConn.Close();
                throw new Exception("Could not load the guest details", lException);
            }

            return lGuestName;
        }

        /// <summary>
        /// Set all reservations in a conference to a different payment responsible
        /// </summary>
        /// <param name="pConfID">Conference ID</param>
        /// <param name="pPayRespAccountID">The person responsible for payment's Account ID</param>
        /// <param name="pPayRespContactID">The person responsible for payment's Contact ID</param>
        /// <param name="pBookContactID">Booking contact ID</param>
        public static void SetAllPayRespID(int pConfID, int pPayRespAccountID, int pPayRespContactID, int pBookContactID)
        {
            // Gives every reservation in one conference the same payer account and payment contact
            // in a single UPDATE.
            string sql = "";
            SqlConnection lConn = Utils.newConnection();
            try
            {
                sql = "UPDATE SdReservations SET Agent_AccountID=" + Utils.SQLSetIdStr(pPayRespAccountID) + ",Payment_ContactID=" + Utils.SQLSetIdStr(pPayRespContactID);
                // The booking contact is overwritten only when no payer account is given (a
                // negative ID). For example, account -1 with booking contact 42 also sets
                // ContactID from SQLSetIdStr(42), while account 10 leaves each reservation's
                // ContactID as it was.
                if (pPayRespAccountID < 0)
                    sql += ",ContactID=" + Utils.SQLSetIdStr(pBookContactID);

                // The filter is on Conf_ReservationID alone, so the row whose own ReservationID is
                // pConfID changes only if its Conf_ReservationID also equals pConfID.
                sql += " WHERE Conf_ReservationID=" + pConfID.ToString();

                SqlCommand comm = new SqlCommand(sql, lConn);
                lConn.Open();
                // The affected row count is ignored, so a conference with no rows completes
                // without error.
                comm.ExecuteNonQuery();
                lConn.Close();
            }
            catch (Exception ex)
            {
                lConn.Close();
                Utils.WriteLog(ex, Utils.LogType.DataError);
                throw new Exception("Could not change the reservation responsibility", ex);
            }
        }

        /// <summary>
        /// Tick the check box for the reservations selected
        /// </summary>
        /// <param name="pResIDs">Reservation IDs to be Checked</param>
        public static bool SetWebChecked(List<int> pResIDs)
        {
            // An empty list returns false without touching the database. A null list throws here,
            // outside the try, so that error is neither logged nor wrapped.
            if (pResIDs.Count <= 0)
                return false;

            bool lReturn = false;
            string lSQLStr = string.Empty;
            try
            {
                lSQLStr = "UPDATE SdReservations SET IntChecked=" + Utils.SQLBoolean(true) + " WHERE ReservationID IN ( ";
                // Builds the IN list with separators only between items. For example, [5, 9, 12]
                // becomes "IN ( 5 , 9 , 12 )". A repeated ID is harmless, because IN still matches
                // each row once.
                for (int i = 0; i < pResIDs.Count; i++)
                {
                    if (i > 0)
                        lSQLStr += " , ";
                    lSQLStr += pResIDs[i].ToString();
                }
                lSQLStr += " )";

                using (SqlConnection lConn = Utils.newConnection())
                {
                    using (SqlCommand lComm = new SqlCommand(lSQLStr, lConn))
                    {
                        lConn.Open();
                        // True when at least one of the listed reservations existed and was
                        // updated.
                        lReturn = (lComm.ExecuteNonQuery() > 0);
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.WriteLog(ex, Utils.LogType.DataError);
                throw new Exception("Could not change the web reservations", ex);
            }
            return lReturn;
        }

        /// <summary>
        /// Tick the check box for a single reservation
        /// </summary>
        /// <param name="pResID">Reservation to be Checked</param>
        public static void SetWebChecked(int pResID)
        {
            SqlConnection lConn = Utils.newConnection();            
            // The connection opens before the try, so a failure to connect reaches the caller
            // unlogged and unwrapped. Once it is open, the finally block closes it on both success
            // and failure.
            lConn.Open();

            try
            {
                string sql = "UPDATE SdReservations SET IntChecked=" + Utils.SQLBoolean(true) + " WHERE ReservationID=" + pResID.ToString();

                SqlCommand comm = new SqlCommand(sql, lConn);
                // No row count is checked, so an unknown ID passes silently.
                comm.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Utils.WriteLog(ex, Utils.LogType.DataError);
                throw new Exception("Could not change the web reservation", ex);
            }
            finally
            {
                lConn.Close();
            }
        }

        /// <summary>
        /// Get reservations arriving between the start and end dates
        /// </summary>
        /// <param name="pStartDate">Start of arrival window</param>
        /// <param name="pEndDate">End of arrival window</param>
        /// <returns>All reservations that are arriving within the selected window</returns>
        public static List<ReservationArrivalModel> ListReservationsArriving(DateTime pStartDate, DateTime pEndDate)
        {
            // Returned as an empty list, never null, when nothing arrives in the window.
            var arrivalListings = new List<ReservationArrivalModel>();
            try
            {
                var sdhReservation = new SdhReservation();
                var lParams = new List<DBParam>();

                // Both bounds are cut to midnight and compared inclusively. With an end of 10 Mar,
                // an arrival stored at 10 Mar 00:00 is included, but one stored as 10 Mar 14:00 is
                // greater than the bound and falls outside.
                lParams.Add(new DBParam{DBType = SqlDbType.DateTime, Name ="@StartDate", Value = pStartDate.Date});
                lParams.Add(new DBParam { DBType = SqlDbType.DateTime, Name = "@EndDate", Value = pEndDate.Date });
                // The two flags are sent as NVarChar holding Utils.SQLBoolean's text, the same
                // text that other queries in this class inline for these columns.
                lParams.Add(new DBParam { DBType = SqlDbType.NVarChar, Name = "@IsActive", Value = Utils.SQLBoolean(true) });
                lParams.Add(new DBParam { DBType = SqlDbType.NVarChar, Name = "@NoShow", Value = Utils.SQLBoolean(false) });

                // The fragment begins with a table hint, so it has to follow the table name
                // directly in the query LoadReservations builds. NOLOCK lets the read include
                // uncommitted changes from other transactions.
                string lWhere = " WITH (NOLOCK) WHERE IsActive=@IsActive AND NoShow=@NoShow" + " AND (DateArrival >= @StartDate AND DateArrival <= @EndDate)";

                // A throwaway instance exists only to call the instance method LoadReservations
                // with the filter and its parameters.
                var reservations = sdhReservation.LoadReservations(lWhere, lParams);
                
                if (!GarletorCache.ListIsNullOrEmpty(reservations))
                {
                    foreach (var res in reservations)
                    {
                        // Nights uses the whole days of the timestamp difference. For example,
                        // arriving 10 Mar 14:00 and departing 12 Mar 10:00 gives 1 day 20 hours,
                        // so Nights is 1. Status text, source account name and room name each come
                        // from a separate lookup per reservation.
                        var arrivalListing = new ReservationArrivalModel
                        {
                            ReservationID = res.ReservationID,
                            Status = GetResStatusText((int) res.ReservationStatusID),
                            CheckInDate = res.DateArrival,
                            CheckOutDate = res.DateDeparture,
                            Source = GarletorCache.GetAccountName(res.OtherAccID),
                            Nights = (res.DateDeparture - res.DateArrival).Days,
                            ProductID = res.ProductID,
                            RoomName = SdhProducts.GetProductName(res.ProductID)
                        };

                        // Guests
                        
                        var contacts = new List<ReservationContactModel>();

                        // A reservation without contacts is still listed, with an empty Guests
                        // list rather than null.
                        if (!GarletorCache.ListIsNullOrEmpty(res.Contacts))
                        {
                            foreach (var con in res.Contacts)
                            {
                                var reservationcontact = new ReservationContactModel();                                
                                reservationcontact.ID = con.ContactID;
                                reservationcontact.Email = con.EmailAddress;
                                reservationcontact.Firstname = con.Firstname;
                                reservationcontact.Lastname = con.Lastname;
                                // The contact's cell number is used as the phone.
                                reservationcontact.Phone = con.TelNumberCell;
                                
                                contacts.Add(reservationcontact);
                            }
                        }

                        arrivalListing.Guests = contacts;

                        arrivalListings.Add(arrivalListing);
                    }
                }
            }
            catch (Exception E)
            {
                Utils.WriteLog(E, Utils.LogType.DataError);
                throw new Exception("Could not list the arriving reservations", E);
            }

            return arrivalListings;
        }


        /// <summary>
        /// Turns a status ID into display text for the arrival list. Any ID without a matching case
        /// returns string.Empty, which then appears as the Status.
        /// </summary>
        private static string GetResStatusText(int pResStatusID)
        {
            switch (pResStatusID)
            {
                // Blocked shows as Provisional, and Waiting shows as Blocked.
                case (int) ReservationStatus.Blocked:
                    return ReservationStatusConsts.Provisional.ToString();

                case (int) ReservationStatus.Confirmed:
                    return ReservationStatusConsts.Confirmed.ToString();

                case (int)ReservationStatus.InHouse:
                    // These three statuses use literal display strings rather than
                    // ReservationStatusConsts names.
                    return "In House";

                case (int)ReservationStatus.Departed:
                    return "Checked Out";

                case (int)ReservationStatus.ActiveOut:
                    return "Active Out";

                case (int)ReservationStatus.Waiting:
                    return ReservationStatusConsts.Blocked.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Sets commission transactions recalc for a reservation
        /// </summary>
        /// <param name="pResID">Reservation</param>
        /// <param name="pMayRecalc">If commission may be recalculated</param>
        public static void SetCommissionRecalc(int pResID, bool pMayRecalc)
        {
            SqlConnection lConn = Utils.newConnection();
            try
            {
                // Writes the CommissionRecalc column only. The select list in getQueryString reads
                // both CommRecalc and CommissionRecalc, and this method does not change
                // CommRecalc.
                string lSql = "UPDATE SdReservations SET CommissionRecalc=" + Utils.SQLBoolean(pMayRecalc) + " WHERE ReservationID=" + pResID.ToString();
                lConn.Open();
                new SqlCommand(lSql, lConn).ExecuteNonQuery();
                lConn.Close();
            }
            catch (Exception E)
            {
                lConn.Close();
                // The error is wrapped without being logged, unlike several other writers in this
                // class.
                throw new Exception("Could not change the commission setting for the reservation", E);
            }
          
        }

        /// <summary>
        /// Set if the credit card has been reported for the transaction
        /// </summary>
        /// <param name="pWebresNumber">The web reservation number</param>
        /// <param name="pVenueID">The ID of the venue</param>
        /// <returns>Boolean success</returns>
        public static bool SetCCReported(string pWebresNumber, int pVenueID)
        {
            // True only when at least one row with this web number at this venue was updated.
            bool lReturn = false;
            try
            {
                using (SqlConnection lConn = Utils.newConnection())
                {
                    using (SqlCommand lComm = new SqlCommand("UPDATE SdReservations SET CCReported = " + Utils.SQLBoolean(true) +
                        " WHERE WebResNumber = @WebResNumber AND VenueID = " + pVenueID.ToString(), lConn))
                    {
                        // A null web number becomes an empty string so the parameter always
                        // carries a value. AddWithValue infers NVarChar from the string.
                        lComm.Parameters.AddWithValue("@WebResNumber", pWebresNumber ?? string.Empty);
                        lConn.Open();
                        lReturn = (lComm.ExecuteNonQuery() > 0);
                    }
                }
            }
            catch (Exception E)
            {
                throw new Exception("Could not Set Credit Card Reported", E);
            }
            return lReturn;
        }

        /// <summary>
        /// Lists cancelled (inactive) reservations that sit outside any conference. Rows whose
        /// reason contains "Wizard was cancelled" and rows with Waiting status are left out, and
        /// pFutureChecked chooses departures from now on versus earlier ones.
        /// </summary>
        public static List<CancelledReservations> GetCancelledReservationStruct(bool pFutureChecked)
        {
            var lReturn = new List<CancelledReservations>();
                        
             try
             {
                 // The name columns come from the joined contacts table, whose shared name is
                 // inserted twice: once as the join target and once to qualify its ContactID. The
                 // column order here fixes the ordinals read below, so a change in one has to be
                 // mirrored in the other.
                 string lSQLStr = "SELECT ReservationID,Restored_ReservationID,Firstname,Lastname,GroupName,Adults,Child1,Child2,Child3,DateArrival,DateDepart,CancelDate,CancelReason,Cancel_UserID" + 
                 " FROM SdReservations INNER JOIN " + GarletorCache.GetSharedTableName("SdContacts") + " ON SdReservations.ContactID=" + GarletorCache.GetSharedTableName("SdContacts") + ".ContactID" + 
                 " WHERE SdReservations.IsActive=" + Utils.SQLBoolean(false) + " AND Conf_ReservationID IS NULL AND SdReservations.CancelReason NOT LIKE '%Wizard was cancelled%' AND SdReservations.ReservationStatusID <> " + ((int)ReservationStatus.Waiting).ToString();
                 // Both branches compare against the same parameter, so the true and false calls
                 // together cover every matching row exactly once.
                 if (pFutureChecked)
                     lSQLStr += " AND DateDepart>=@DateDepart";
                 else
                     lSQLStr += " AND DateDepart<@DateDepart";

                 using (SqlConnection lConn = Utils.newConnection())
                 {
                     using (SqlCommand lComm = new SqlCommand(lSQLStr, lConn))
                     {
                         // The split uses the current time, not midnight. A reservation departing
                         // earlier today therefore counts as past, and one departing later today
                         // as future.
                         lComm.Parameters.Add("@DateDepart", SqlDbType.DateTime).Value = DateTime.Now;
                         lConn.Open();
                         using (SqlDataReader lReader = lComm.ExecuteReader())
                         {
                             while (lReader.Read())
                             {
                                 CancelledReservations lDetails = new CancelledReservations();
                                 lDetails.ReservationID = Utils.SQLGetId(lReader, 0);
                                 lDetails.RestoredReservationID = Utils.SQLGetId(lReader, 1);
                                 lDetails.GuestName = Utils.SQLGetString(lReader, 2).Trim() + " " + Utils.SQLGetString(lReader, 3).Trim();
                                 lDetails.GroupName = Utils.SQLGetString(lReader, 4);
                                 // Guests are adults plus the three child columns, each read as a
                                 // long and narrowed with Convert.ToInt32, which throws
                                 // OverflowException outside the int range. For example, 2, 1, 0
                                 // and 0 give a Pax of 3.
                                 lDetails.Pax = Convert.ToInt32(Utils.SQLGetLongId(lReader, 5)) + Convert.ToInt32(Utils.SQLGetLongId(lReader, 6)) + 
                                     Convert.ToInt32(Utils.SQLGetLongId(lReader, 7)) + Convert.ToInt32(Utils.SQLGetLongId(lReader, 8));
                                 lDetails.DateArrival = Utils.SQLGetDateTime(lReader, 9);
                                 lDetails.DateDeparture = Utils.SQLGetDateTime(lReader, 10);
                                 // When the cancel date reads as SqlDateTime.MinValue, the current
                                 // time is shown instead. Otherwise the column is read a second
                                 // time for the value.
                                 lDetails.CancelledDate = (Utils.SQLGetDateTime(lReader, 11) == SqlDateTime.MinValue) ? DateTime.Now : Utils.SQLGetDateTime(lReader, 11);
                                 lDetails.CancelledReason = Utils.SQLGetString(lReader, 12);
                                 // Resolves the cancelling user's display name with a separate
                                 // lookup for each row.
                                 lDetails.CancelledBy = GarletorUsers.getUserFirstLastName(Utils.SQLGetId(lReader, 13));
                                 lReturn.Add(lDetails);
                             }
                         }
                     }
                 }
             }
             catch (Exception E)
             {
                 throw new Exception("Could not load cancelled reservations", E);
             }

             return lReturn;
        }

        /// <summary>
        /// Checks if the reservation is part of a group booking
        /// </summary>
        /// <param name="pResID">Reservation ID</param>
        /// <returns>The ID of the group reservation or -1</returns>
        public static int IsGroupBooking(int pResID)
        {
            // Returns -1 when the group column is NULL or the reservation does not exist.
            int lGroupResID = -1;
            string lSQLStr = string.Empty;
            SqlDataReader lReader;
            SqlConnection lConn = Utils.newConnection();

            try
            {
                // GetConfMasterAccom treats a row whose Group_ReservationID equals its own
                // ReservationID as the group master. A result equal to pResID therefore means this
                // reservation is that master, not a member.
                lSQLStr = "SELECT Group_ReservationID FROM SdReservations WHERE ReservationID = " + pResID.ToString();

                SqlCommand lComm = new SqlCommand(lSQLStr, lConn);
                lConn.Open();
                lReader = lComm.ExecuteReader();

                if (lReader.Read())
                    lGroupResID = lReader.IsDBNull(0) ? -1 : lReader.GetInt32(0);

                lReader.Close();
                lComm.Connection.Close();
            }
            catch (Exception lException)
            {
                lConn.Close();
                throw new Exception("Could not load the guest details", lException);
            }

            return lGroupResID;
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Builds the full reservation select with a fixed column order, which sets each column's
        /// ordinal in the result. The unaliased subquery returns the ChargeMaster of the row whose
        /// ReservationID equals this row's Conf_ReservationID, and NULL when there is none. The
        /// trailing space lets a WHERE clause be appended directly.
        /// </summary>
        private static string getQueryString()
        {
            return "SELECT ReservationID,ReservationTypeID,VenueID,ContactID,Other_AccountID,"+
                    "Agent_AccountID,Group_ReservationID,UserID,ProductID,ReferalID,"+
                    "RateNameID,ReservationStatusID,DateCreated,DateArrival,DateDepart,"+
                    "Adults,Child1,Child2,Child3,DepositAmount,"+
                    "GroupName,VATRegNo,WebResNumber,Attention,Voucher,"+
                    "Remarks,ETA,ETD,DepositPercentage,SpecialColor,"+
                    "TempStorage,ColForeR,ColForeG,ColForeB,ColBackR,"+
                    "ColBackG,ColBackB,StartTime,EndTime,IsActive,"+
                    "Is24Hours,AgentAsked,GuestPays,IsConverted,IgnoreAuto,"+
                    "Account_ContactID,CancelDate,CancelReason,Cancel_UserID,NoMove,"+
                    "UserField1,UserField2,UserField3,MarketCategoryID,Conf_ReservationID,"+
                    "IsConfRoom,IsTentative,ConferenceTypeID,IsConference,CommRecalc,"+
                    "ConfDepositDate,ConfPaymentdate,ConfDepositAmount,ConfPaymentAmount,ConfDepositPercentage,"+
                    "ConfPaymentPercentage,IntChecked,DepositRecalc,Payment_ContactID,BalanceGuest,"+
                    "BalanceCompany,Responsible_UserID,WebGUIDno,WebGroupGUIDno,HoldExpire,"+
                    "DepositDateType,DepositAccType,DepositLessComm,DepositNoDays,ChargeMaster," +
                    "ReservationReasonID,NoShow,AcceptPrice,CommissionRecalc,DepositDate,"+
                    "DisableMovingRooms,DisableADdates,CRSFolio,InternationalGroundHandler,LocalGroundHandler,"+
                    "PricePerdayChild1,PricePerdayChild2,PricePerdayChild3,PricePerdayExtraAdult,PricePerdaySingle,"+
                    "PricePerdayUnit,AccomodationTotal,Agent2_AccountID,CRS_GroupID,CRS_MustCancell,"+
                    "AutomateGroupCharges,PricePerDaySharing,CreatedBy,ChannelID,NoChargeChild1,"+
                    "NoChargeChild2,NoChargeChild3,NoChargeSingleAdult,NoChargeSharingAdult,NoChargeExtraAdult,"+
                    "NoChargeUnitPrice,DisableCancelRooms,DisableSplitRooms,DisableRemoveFromGroup,CreatedByPMS,"+
                    "POSBlock,CustomRateID,RateTotal,IntTourOperatorID,CreatedVersion,"+
                    "FromVenueID,OnlineCommissionPerc,OnlineCommissionAmount,OnlineDepositTotal,OnlineCommissionDeducted,"+
                    "FromOwnWebsite,SurveyManualControl,SurveyUploaded,CustomDeposit,ForceLongStayRule,"+
                    "ExcludeCommission,ReservationText3ID,CurrencyRate,CurrencyDateTime,Split_ReservationID,"+
                    "(SELECT R.ChargeMaster FROM SdReservations R WHERE R.ReservationID=SdReservations.Conf_ReservationID),KeyCardCreated," +
                    "ExcludeLocalPricePDF,AutoCancelDate,IsAutoCancel,HasVirtualCardPayment,VirtualCC " +
                    "FROM SdReservations ";
        }

        private static string selectQueryString(int pResID) { return getQueryString() + " WHERE ReservationID=" + pResID.ToString(); }
        /// <summary>
        /// The Guid is written in its standard hyphenated text form inside quotes.
        /// </summary>
        private static string selectQueryString(Guid pWebGUID) { return getQueryString() + " WHERE WebGUIDno='" + pWebGUID.ToString() + "'"; }
        private static string selectQueryString(List<int> pResIDs) {
            // An empty list produces "IN ()", which SQL Server rejects as a syntax error when the
            // query runs.
            return getQueryString() + " WHERE ReservationID IN (" + string.Join(",", pResIDs.Select(x => x.ToString()).ToArray()) + ")";
        }
        #endregion

        #region Public Functions

        public static int GetConferenceReservationID(int ConfResID)
        {
            // Looks for the conference header row (IsConference true) carrying the conference ID.
            // The loop keeps the last row read, so with several matches the last one returned
            // wins, and the result stays -1 when there is none.
            int lReservationID = -1;
            SqlConnection lConn = Utils.newConnection();
            try
            {
                string sql = "SELECT ReservationID FROM SdReservations WHERE Conf_ReservationID=" + ConfResID.ToString() +
                    " AND IsConference=" + Utils.SQLBoolean(true);

                lConn.Open();
                SqlCommand comm = new SqlCommand(sql, lConn);
                SqlDataReader lReader = comm.ExecuteReader();
                while (lReader.Read())
                    lReservationID = Utils.SQLGetId(lReader, 0);

                lReader.Close();
                lConn.Close();
            }
            catch (Exception E)
            {
                lConn.Close();
                throw new Exception("Could not get reservationID", E);
            }
            return lReservationID;
        }

        /// <summary>
        /// Get the conference ID for a reservation
        /// </summary>
        /// <param name="pReservationID">Reservation ID</param>
        /// <returns>Conference ID</returns>
        public static int GetConferenceID(int pReservationID)
        {
            // Stays -1 when the reservation does not exist; otherwise it is whatever
            // Utils.SQLGetId reads from Conf_ReservationID.
            int lConfID = -1;
            SqlConnection lConn = Utils.newConnection();
            try
            {
                string sql = "SELECT Conf_ReservationID FROM SdReservations WHERE ReservationID=" + pReservationID.ToString();

                lConn.Open();
                SqlCommand comm = new SqlCommand(sql, lConn);
                SqlDataReader lReader = comm.ExecuteReader();
                while (lReader.Read())
                    lConfID = Utils.SQLGetId(lReader, 0);

                lReader.Close();
                lConn.Close();
            }
            catch (Exception lException)
            {
                lConn.Close();
                throw new Exception("Could not get reservationID", lException);
            }
            return lConfID;
        }

        public static int GetConferenceTypeID(int ConfResID)
        {
            // Uses the same header-row filter as GetConferenceReservationID and returns that row's
            // ConferenceTypeID, or -1 when no header row exists.
            int lTypeID = -1;
            SqlConnection lConn = Utils.newConnection();
            try
            {
                string sql = "SELECT ConferenceTypeID FROM SdReservations WHERE Conf_ReservationID=" + ConfResID.ToString() +
                    " AND IsConference=" + Utils.SQLBoolean(true);
                
                lConn.Open();
                SqlCommand comm = new SqlCommand(sql, lConn);
                SqlDataReader lReader = comm.ExecuteReader();
                while (lReader.Read())
                    lTypeID = Utils.SQLGetId(lReader, 0);

                lReader.Close();
                lConn.Close();                
            }
            catch (Exception E)
            {
                lConn.Close();
                throw new Exception("Could not get Conference Type ID", E);
            }
            return lTypeID;
        }

        public static int GetReservationStatusID(int pResID)
        {
            // Stays -1 when the reservation is not found. Other values are the IDs that
            // GetResStatusText compares against the ReservationStatus enum.
            int lStatusID = -1;
            SqlConnection lConn = Utils.newConnection();
            try
            {
                string sql = "SELECT ReservationStatusID FROM SdReservations WHERE ReservationID=" + pResID.ToString();

                lConn.Open();
                SqlCommand comm = new SqlCommand(sql, lConn);
                SqlDataReader lReader = comm.ExecuteReader();
                while (lReader.Read())
                    lStatusID = Utils.SQLGetId(lReader, 0);

                lReader.Close();
                lConn.Close();
            }
            catch (Exception E)
            {
                lConn.Close();
                throw new Exception("Could not get Reservation Status ID", E);
            }
            return lStatusID;
        }

        /// <summary>
        /// Calculate the charge - ignoring all payments (for Venue when whole group pay for conference)
        /// </summary>
        /// <param name="confID">Conference ID</param>
        /// <returns>Amount</returns>
        public static decimal CalcChargesOnConference(int confID)
        {
            decimal lAmount = 0;

            SqlConnection lConn = Utils.newConnection();

            // An ID of zero or less returns 0 without a query. The connection created above is
            // never opened on this path.
            if (confID <= 0)
                return 0;

            try
            {
                lConn.Open();
                // Adds up the conference's transactions at the active venue, skipping reversed
                // ones (those with a Cancel_TransactionID) and payments (those with a
                // PaymentTypeID), so only charges are counted.
                string sql = "SELECT SUM(Amount) FROM SdTransactions WHERE Conf_ReservationID=" + confID.ToString() +
                    " AND VenueID=" + GarletorCache.ActiveVenue.VenueID.ToString() + " AND Cancel_TransactionID IS NULL AND PaymentTypeID IS NULL";

                SqlCommand comm = new SqlCommand(sql, lConn);
                object val = comm.ExecuteScalar();
                lConn.Close();

                // SUM over no rows returns NULL, which arrives as DBNull and leaves the amount at
                // 0. The unboxing cast only succeeds when Amount maps to a .NET decimal.
                if (val != DBNull.Value)
                    lAmount = (decimal)val;
            }
            catch (Exception E)
            {
                lConn.Close();
                throw new Exception("Could not calculate value", E);
            }
            return lAmount;
        }

        public static string GetConferenceName(int pConfID)
        {
            string lName = "";
            SqlConnection lConn = Utils.newConnection();

            // A non-positive ID returns an empty name without a query.
            if (pConfID <= 0)
                return "";

            try
            {
                // Takes GroupName from the first row the reader returns for the conference. A NULL
                // there becomes an empty string.
                string sql = "SELECT GroupName FROM SdReservations WHERE Conf_ReservationID=" + pConfID.ToString();

                lConn.Open();
                SqlCommand comm = new SqlCommand(sql, lConn);
                SqlDataReader lReader = comm.ExecuteReader();

                if (lReader.Read())
                    lName = lReader.IsDBNull(0) ? "" : lReader.GetString(0);

                lReader.Close();
                lConn.Close();
                
            }
            catch (Exception E)
            {
                lConn.Close();
                throw new Exception("Could not get name", E);
            }

            return lName;
        }

        public static SdhReservation GetConfMasterAccom(int pConfID)
        {
            SdhReservation lRes = null;
            int lResID = -1;
            SqlConnection lConn = Utils.newConnection();

            try
            {
                // The master accommodation row is an active group master (Group_ReservationID
                // equals its own ReservationID) inside the conference that is neither a conference
                // room nor the conference header.
                string sql = "SELECT ReservationID FROM SdReservations WHERE Group_ReservationID=ReservationID AND Conf_ReservationID=" + pConfID.ToString() + 
                    " AND IsConfRoom=" + Utils.SQLBoolean(false) + " AND IsConference=" + Utils.SQLBoolean(false) + " AND IsActive=" + Utils.SQLBoolean(true);

                lConn.Open();
                SqlCommand comm = new SqlCommand(sql, lConn);
                SqlDataReader lReader = comm.ExecuteReader();
                if (lReader.Read())
                    lResID = Utils.SQLGetId(lReader, 0);

                lReader.Close();
                lConn.Close();

                // The full object is loaded through the constructor only for a positive ID, after
                // this connection has closed. A null return means no master row was found.
                if (lResID > 0)
                    lRes = new SdhReservation(lResID);
            }
            catch (Exception E)
            {
                lConn.Close();
                throw new Exception("Could not get Reservation", E);
            }
            return lRes;
        }

        public static int GetRateNameID(int pReservationID)
        {
            int lRateNameID = -1;
            SqlConnection lConn = Utils.newConnection();

            try
            {
                string sql = "SELECT RateNameID FROM SdReservations WHERE ReservationID=" + pReservationID.ToString();

                lConn.Open();
                SqlCommand comm = new SqlCommand(sql, lConn);
                SqlDataReader lReader = comm.ExecuteReader();

                while (lReader.Read())
                    lRateNameID = Utils.SQLGetId(lReader, 0);

                lReader.Close();
                lConn.Close();
            }
            catch (Exception E)
            {
                lConn.Close();
                throw new Exception("Could not get RateNameID", E);
            }
            return lRateNameID;
        }

        public static void GetConfRateIDs(int pID, ref int pRateNameID, out int pCustomRateID, out bool pIsComplimentary, bool pIsVenue)
        {
            // pRateNameID is passed by ref, but its incoming value is overwritten before it is
            // read, so it acts as a pure output.
            pRateNameID = -1;
            pCustomRateID = -1;
            // Stays false when no row is found, and also for venue lookups because their query has
            // no type column.
            pIsComplimentary = false;

            string sql;
            SqlConnection lConn = Utils.newConnection();
            try
            {
                // The venue branch accepts the conference-room row either by its own ID or as a
                // child of conference pID. The other branch uses the same group-master filter as
                // GetConfMasterAccom.
                if (pIsVenue)
                    sql = "SELECT RateNameID, CustomRateID FROM SdReservations WHERE (ReservationID=" + pID.ToString() + " OR Conf_ReservationID=" + pID.ToString() + ") AND IsConfRoom=" + Utils.SQLBoolean(true) +
                        " AND IsConference=" + Utils.SQLBoolean(false) + " AND IsActive=" + Utils.SQLBoolean(true);
                else
                    sql = "SELECT RateNameID, CustomRateID, ReservationTypeID FROM SdReservations WHERE Group_ReservationID=ReservationID AND Conf_ReservationID=" + pID.ToString() + 
                        " AND IsConfRoom=" + Utils.SQLBoolean(false) + " AND IsConference=" + Utils.SQLBoolean(false) + " AND IsActive=" + Utils.SQLBoolean(true);

                lConn.Open();
                SqlCommand comm = new SqlCommand(sql, lConn);
                SqlDataReader lReader = comm.ExecuteReader();

                if (lReader.Read())
                {
                    pRateNameID = Utils.SQLGetId(lReader, 0);
                    pCustomRateID = Utils.SQLGetId(lReader, 1);
                    if (!pIsVenue)
                        pIsComplimentary = (Utils.SQLGetId(lReader, 2) == 1);
                }

                lReader.Close();
                lConn.Close();
            }
            catch (Exception E)
            {
                // A failure throws after the outputs were already set to their defaults, so
                // callers get no values from a failed call.
                lConn.Close();
                throw new Exception("Could not get RateNameID(s)", E);
            }
        }

        /// <summary>
        /// Combines uninvoiced point-of-sale transactions into invoices. Each run of consecutive
        /// rows sharing a PESS ID and guest name becomes one invoice, which is saved when the pair
        /// changes and once more after the last row. For example, rows for PESS 7, PESS 7 and then
        /// PESS 0 with guest "Walk-in" give two invoices, commented "Cash Sale - 7" and "Cash Sale
        /// - Walk-in".
        /// </summary>
        public static bool InvoiceAllPOSHistory(DateTime pStartDate, DateTime pEndDate, int pActiveUserID)
        {
            int lTransID, lPessID;
            string lGuestName;
            int lLastPESSid = 0;
            string lLastGuestName = "";
            DateTime lInvoiceDate = DateTime.Now;
            string lFullInvNo;
            SdhInvoice lInv = new SdhInvoice();

            SqlConnection lConn = Utils.newConnection();
            try
            {
                lConn.Open();

                // First get a list of all the transactions not invoiced
                SqlCommand lComm = new SqlCommand("UnInvoicedPOSTrans", lConn);
                lComm.Parameters.Add("@StartDate", SqlDbType.DateTime).Value = pStartDate.Date;
                lComm.Parameters.Add("@EndDate", SqlDbType.DateTime).Value = pEndDate.Date;
                // A CommandTimeout of 0 lets the stored procedure run with no time limit.
                lComm.CommandTimeout = 0;
                lComm.CommandType = CommandType.StoredProcedure;
                SqlDataReader lReader = lComm.ExecuteReader();
                while (lReader.Read())
                {
                    lTransID = Utils.SQLGetId(lReader, 0);
                    lPessID = Utils.SQLGetId(lReader, 1);
                    lGuestName = Utils.SQLGetString(lReader, 2);
                    DateTime lTransDate = Utils.SQLGetDateTime(lReader, 3);

                    // Both last values start empty, so the first row is never compared. Rows with
                    // no PESS ID and no guest name never trigger a save, so they join the invoice
                    // of the row that follows them.
                    if ((lLastPESSid > 0) || !String.IsNullOrEmpty(lLastGuestName))
                    {
                        // Only consecutive rows are grouped, so the same pair split by other rows
                        // becomes separate invoices. The grouping therefore follows the order the
                        // stored procedure returns.
                        if ((lLastPESSid != lPessID) || (lLastGuestName != lGuestName))
                        {
                            // An invoice is saved only when its Transactions is not null, so an
                            // invoice with no transactions added is not saved.
                            if (lInv.Transactions != null)
                            {
                                // The comment shows the PESS ID when it is positive and otherwise
                                // the guest name.
                                lInv.Comments = "Cash Sale - " + ((lLastPESSid > 0) ? lLastPESSid.ToString() : lLastGuestName);
                                // lInvoiceDate still holds the previous row's date here, because
                                // it is updated only after this check, so each invoice is dated by
                                // its own last transaction.
                                lInv.SaveInvoice(pActiveUserID, lInvoiceDate, out lFullInvNo);
                                lInv = new SdhInvoice();
                            }
                        }
                    }

                    lLastPESSid = lPessID;
                    lLastGuestName = lGuestName;
                    lInvoiceDate = lTransDate;

                    // This transaction is ready to invoice
                    lInv.AddTransaction(lTransID);
                }
                // Saves the final group, which no change of pair ever triggered inside the loop.
                if (lInv.Transactions != null)
                {
                    lInv.Comments = "Cash Sale - " + ((lLastPESSid > 0) ? lLastPESSid.ToString() : lLastGuestName);
                    lInv.SaveInvoice(pActiveUserID, lInvoiceDate, out lFullInvNo);
                }
                lReader.Close();
                lConn.Close();
            }
            catch (Exception E)
            {
                Utils.WriteLog(E, Utils.LogType.FatalInternalError);
                lConn.Close();
                throw new Exception("Could not create invoices", E);
            }

            // Returns true whenever no exception occurred, including when there was nothing to
            // invoice. Every failure throws instead.
            return true;
        }

        #endregion
    }
}
