/*
 * Builds money summaries of reservations and transactions from the database. An SdDebtors instance
 * holds one agent account ID and, once loaded, four Function summaries: one per reservation status
 * (in-house, confirmed, provisional and active-out), each with a reservation count and a
 * transaction total. Loading runs only through initialise (directly or from the ID constructor)
 * with a positive ID. Each summary costs two round trips, getCount then getAmount, and each opens
 * and closes its own connection. The nested DebtorsBasedOnTransactions class is separate and
 * stateless: it returns the outstanding balances as of a date, grouped by account and by guest.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace BelraBex
{
    public class SdhDebtors
    {
        #region Properties

        /// <summary>
        /// Starts at -1 and only initialise changes it through the class's own code; setting
        /// AccountID through the property stores the value but does not reload the four summaries.
        /// </summary>
        private int mAccountID = -1;
        public int AccountID
        {
            get { return mAccountID; }
            set { mAccountID = value; }
        }

        /// <summary>
        /// The four summary fields are filled only by load; until then they keep whatever value
        /// they had, and their setters replace them without querying anything.
        /// </summary>
        private Structs.Function mInhouseRes;
        public Structs.Function InhouseRes
        {
            get { return mInhouseRes; }
            set { mInhouseRes = value; }
        }
        private Structs.Function mProvisionalRes;
        public Structs.Function ProvisionalRes
        {
            get { return mProvisionalRes; }
            set { mProvisionalRes = value; }
        }
        private Structs.Function mConfirmedRes;
        public Structs.Function ConfirmedRes
        {
            get { return mConfirmedRes; }
            set { mConfirmedRes = value; }
        }
        private Structs.Function mActiveoutRes;
        public Structs.Function ActiveoutRes
        {
            get { return mActiveoutRes; }
            set { mActiveoutRes = value; }
        }

        #endregion

        /// <summary>
        /// Goes through initialise, so a zero or negative ID gives an object with that ID stored
        /// and no queries run.
        /// </summary>
        public SdhDebtors(int accountID)
        {
            initialise(accountID);
        }

        /// <summary>
        /// Leaves AccountID at -1 and the summaries unloaded; call initialise afterwards to fill
        /// them.
        /// </summary>
        public SdhDebtors()
        {
        }

        #region Methods

        /// <summary>
        /// Stores the ID even when it is not positive, so AccountID reads back 0 after
        /// initialise(0). A positive ID runs all eight queries again and overwrites the earlier
        /// summaries.
        /// </summary>
        public void initialise(int accountID)
        {
            mAccountID = accountID;
            if (accountID > 0)
                load(accountID);
        }

        /// <summary>
        /// Gives every summary the same baseline: Unspecified type, empty description, zero count
        /// and zero amount. The per-status builders then override each field they compute.
        /// </summary>
        private Structs.Function initFunc()
        {
            Structs.Function s = new Structs.Function();
            s.mFunction = Enums.functions.Unspecified;
            s.mDescription = "";
            s.mCount = 0;
            s.mAmount = 0;

            return s;
        }

        /// <summary>
        /// Returns a reservation with ReservationID -1, empty text fields, zero amount, and both
        /// arrival and departure set to the moment of the call.
        /// </summary>
        private Structs.Reservations initRes()
        {
            Structs.Reservations s = new Structs.Reservations();
            s.mReservationID = -1;
            s.mGuestName = "";
            s.mProductDetails = "";
            s.mArrival = DateTime.Now;
            s.mDeparture = DateTime.Now;
            s.mAmount = 0;

            return s;
        }
        

        #endregion

        #region Functions

        /// <summary>
        /// Repeats the positive-ID check so a direct call cannot query for ID 0. The statuses load
        /// in-house, confirmed, provisional, then active-out. If one query throws, the fields
        /// already assigned keep their new values and the later ones keep their old values.
        /// </summary>
        private void load(int accountID)
        {
            if (accountID <= 0) return;

            mInhouseRes = inhouse(accountID);

            mConfirmedRes = confirmed(accountID);

            mProvisionalRes = provisional(accountID);

            mActiveoutRes = activeout(accountID);
        }

        /// <summary>
        /// The four builders differ only in the status they pass and the description text. Each
        /// calls getCount and then getAmount with the same status.
        /// </summary>
        private Structs.Function inhouse(int accountID)
        {
            Structs.Function s = initFunc();
            s.mFunction = Enums.functions.Inhouse;
            s.mDescription = "Inhouse Structs.Reservations";
            s.mCount = getCount(accountID, Enums.functions.Inhouse);
            s.mAmount = getAmount(accountID, Enums.functions.Inhouse);
            return s;
        }

        private Structs.Function confirmed(int accountID)
        {
            Structs.Function s = initFunc();
            s.mFunction = Enums.functions.Confirmed;
            s.mDescription = "Confirmed Structs.Reservations";
            s.mCount = getCount(accountID, Enums.functions.Confirmed);
            s.mAmount = getAmount(accountID, Enums.functions.Confirmed);
            return s;
        }

        private Structs.Function provisional(int accountID)
        {
            Structs.Function s = initFunc();
            s.mFunction = Enums.functions.Provisional;
            s.mDescription = "Provisional Structs.Reservations";
            s.mCount = getCount(accountID, Enums.functions.Provisional);
            s.mAmount = getAmount(accountID, Enums.functions.Provisional);
            return s;
        }

        private Structs.Function activeout(int accountID)
        {
            Structs.Function s = initFunc();
            s.mFunction = Enums.functions.Activeout;
            s.mDescription = "Active Out Structs.Reservations";
            s.mCount = getCount(accountID, Enums.functions.Activeout);
            s.mAmount = getAmount(accountID, Enums.functions.Activeout);
            return s;
        }

        /// <summary>
        /// Returns how many distinct active reservations in the given status have this account as
        /// their agent. The four queries differ only in the status ID; Activeout maps to
        /// reservationStatus.ActiveOut. For any other function type the query text stays empty, so
        /// ExecuteReader fails and the caller gets the wrapping exception.
        /// </summary>
        private int getCount(int accountID, Enums.functions functionType)
        {
            int result = 0;

            SqlDataReader dr;
            String strSQL = "";

            // The connection is created here but opened only inside the try block, so the catch
            // can always call Close on it.
            SqlConnection conn = SBase.Utils.newConnection();

            #region Create Query
            switch (functionType)
            {
                #region Inhouse

                case Enums.functions.Inhouse:
                    // COUNT(DISTINCT) counts each reservation once, whatever the joins or
                    // duplicates.
                    strSQL = "SELECT COUNT(DISTINCT SdReservations.ReservationID) " +
                            "FROM SdReservations " +
                            "WHERE SdReservations.ReservationStatusID=" + ((int)Enums.reservationStatus.Inhouse).ToString() + " " +
                            "AND SdReservations.IsActive=" + SBase.Utils.SQLBoolean(true) + " " +
                            "AND SdReservations.Agent_AccountID=" + accountID.ToString();
                    break;

                #endregion
                #region Provisional

                case Enums.functions.Provisional:
                    strSQL = "SELECT COUNT(DISTINCT SdReservations.ReservationID) " +
                            "FROM SdReservations " +
                            "WHERE SdReservations.ReservationStatusID=" + ((int)Enums.reservationStatus.Provisional).ToString() + " " +
                            "AND SdReservations.IsActive=" + SBase.Utils.SQLBoolean(true) + " " +
                            "AND SdReservations.Agent_AccountID=" + accountID.ToString();
                    break;

                #endregion
                #region Confirmed

                case Enums.functions.Confirmed:
                    strSQL = "SELECT COUNT(DISTINCT SdReservations.ReservationID) " +
                            "FROM SdReservations " +
                            "WHERE SdReservations.ReservationStatusID=" + ((int)Enums.reservationStatus.Confirmed).ToString() + " " +
                            "AND SdReservations.IsActive=" + SBase.Utils.SQLBoolean(true) + " " +
                            "AND SdReservations.Agent_AccountID=" + accountID.ToString();
                    break;

                #endregion
                #region Activeout

                case Enums.functions.Activeout:
                    strSQL = "SELECT COUNT(DISTINCT SdReservations.ReservationID) " +
                            "FROM SdReservations " +
                            "WHERE SdReservations.ReservationStatusID=" + ((int)Enums.reservationStatus.ActiveOut).ToString() + " " +
                            "AND SdReservations.IsActive=" + SBase.Utils.SQLBoolean(true) + " " +
                            "AND SdReservations.Agent_AccountID=" + accountID.ToString();
                    break;

                #endregion
            }
            #endregion
            #region Do Query

            try
            {
                SqlCommand query = new SqlCommand(strSQL, conn);

                conn.Open();

                dr = query.ExecuteReader();

                // COUNT returns exactly one row, so the null check only guards the read. GetInt32
                // matches the int type that COUNT produces.
                if (dr.Read())
                    result = dr.IsDBNull(0) ? 0 : dr.GetInt32(0);

                // On success the reader closes before the connection. On failure only the
                // connection is closed, and the error is rethrown with the original exception as
                // InnerException.
                dr.Close();
                conn.Close();
            }
            catch (Exception ex)
            {
                conn.Close();
                throw new Exception("Gould not do count", ex);
            }

            #endregion

            return result;
        }

        /// <summary>
        /// Totals the amounts of transactions on reservations in the given status. Both the
        /// reservation's agent and the transaction's own account must equal accountID, and any
        /// transaction with Cancel_TransactionID set is left out. Example: an agent reservation
        /// with transactions of 100 and 50 posted to account 12 gives 150, or 100 if the 50 has a
        /// cancel link. A transaction posted to another account on the same reservation adds
        /// nothing.
        /// </summary>
        private decimal getAmount(int accountID, Enums.functions functionType)
        {
            decimal result = 0;

            SqlDataReader dr;
            String strSQL = "";

            SqlConnection conn = SBase.Utils.newConnection();

            #region Create Query
            switch (functionType)
            {
                #region Inhouse

                case Enums.functions.Inhouse:
                    // The INNER JOIN drops transactions that have no matching reservation. The
                    // reservation filters (status, active, agent) then apply per transaction row.
                    strSQL = "SELECT SUM(SdTransactions.Amount) " +
                            "FROM SdTransactions INNER JOIN SdReservations ON SdTransactions.ReservationID=SdReservations.ReservationID " +
                            "WHERE SdReservations.ReservationStatusID=" + ((int)Enums.reservationStatus.Inhouse).ToString() + " " +
                            "AND SdReservations.IsActive=" + SBase.Utils.SQLBoolean(true) + " " +
                            "AND SdTransactions.Cancel_TransactionID IS NULL " +
                            "AND SdReservations.Agent_AccountID=" + accountID.ToString() + " " +
                            "AND SdTransactions.AccountID=" + accountID.ToString();
                    break;

                #endregion
                #region Provisional

                case Enums.functions.Provisional:
                    strSQL = "SELECT SUM(SdTransactions.Amount) " +
                            "FROM SdTransactions INNER JOIN SdReservations ON SdTransactions.ReservationID=SdReservations.ReservationID " +
                            "WHERE SdReservations.ReservationStatusID=" + ((int)Enums.reservationStatus.Provisional).ToString() + " " +
                            "AND SdReservations.IsActive=" + SBase.Utils.SQLBoolean(true) + " " +
                            "AND SdTransactions.Cancel_TransactionID IS NULL " +
                            "AND SdReservations.Agent_AccountID=" + accountID.ToString() + " " +
                            "AND SdTransactions.AccountID=" + accountID.ToString();
                    break;

                #endregion
                #region Confirmed

                case Enums.functions.Confirmed:
                    strSQL = "SELECT SUM(SdTransactions.Amount) " +
                            "FROM SdTransactions INNER JOIN SdReservations ON SdTransactions.ReservationID=SdReservations.ReservationID " +
                            "WHERE SdReservations.ReservationStatusID=" + ((int)Enums.reservationStatus.Confirmed).ToString() + " " +
                            "AND SdReservations.IsActive=" + SBase.Utils.SQLBoolean(true) + " " +
                            "AND SdTransactions.Cancel_TransactionID IS NULL " +
                            "AND SdReservations.Agent_AccountID=" + accountID.ToString() + " " +
                            "AND SdTransactions.AccountID=" + accountID.ToString();
                    break;

                #endregion
                #region Activeout

                case Enums.functions.Activeout:
                    strSQL = "SELECT SUM(SdTransactions.Amount) " +
                            "FROM SdTransactions INNER JOIN SdReservations ON SdTransactions.ReservationID=SdReservations.ReservationID " +
                            "WHERE SdReservations.ReservationStatusID=" + ((int)Enums.reservationStatus.ActiveOut).ToString() + " " +
                            "AND SdReservations.IsActive=" + SBase.Utils.SQLBoolean(true) + " " +
                            "AND SdTransactions.Cancel_TransactionID IS NULL " +
                            "AND SdReservations.Agent_AccountID=" + accountID.ToString() + " " +
                            "AND SdTransactions.AccountID=" + accountID.ToString();
                    break;

                #endregion
            }
            #endregion
            #region Do Query

            try
            {
                SqlCommand query = new SqlCommand(strSQL, conn);

                conn.Open();

                dr = query.ExecuteReader();

                // SUM over no matching rows returns one NULL row, which maps to 0 here, so an
                // account with no transactions reports an amount of 0.
                if (dr.Read())
                    result = dr.IsDBNull(0) ? 0 : dr.GetDecimal(0);

                dr.Close();
                conn.Close();
            }
            catch (Exception ex)
            {
                conn.Close();
                throw new Exception("Gould not do count", ex);
            }

            #endregion

            return result;
        }

        #endregion


        #region Subclasses
        /// <summary>
        /// Report-only helper with a single static method and no instance state; it does not use
        /// the enclosing class's account or summaries.
        /// </summary>
        public class DebtorsBasedOnTransactions
        {
            /// <summary>
            /// Returns account rows first, ordered by account name, then guest rows ordered by
            /// reservation and then by name. Each row carries four totals as of pDate. Rows whose
            /// rounded overall balance is zero are left out.
            /// </summary>
            public static List<Structs.DebtorsBasedOnTransactionsItem> GetReportData(DateTime pDate)
            {
                List<Structs.DebtorsBasedOnTransactionsItem> Records = new List<Structs.DebtorsBasedOnTransactionsItem>();

                // The SQL datetime bounds are treated as "no date given" and replaced with the
                // current time.
                if (pDate == System.Data.SqlTypes.SqlDateTime.MinValue.Value || pDate == System.Data.SqlTypes.SqlDateTime.MaxValue.Value)
                    pDate = DateTime.Now;

                // DateTime's own minimum and maximum lie outside what an SqlDbType.DateTime
                // parameter can hold. Replacing them with the current time keeps the @Date binding
                // from failing.
                if (pDate == DateTime.MinValue || pDate == DateTime.MaxValue)
                    pDate = DateTime.Now;

                // Charges covers transactions on an active product, or on a levy, dated by
                // DateEffective. Expenses covers non-refund expense types by DateEffective, while
                // Refunds covers refund expense types by DateCreated. Payments covers payment
                // types by DateCreated. Charges and Payments have no ELSE, so rows that do not
                // match give NULL, which SUM skips; ISNULL turns an all-NULL group into 0. The
                // leading comma joins these columns after the ID and name columns.
                var strColumns = " , "
                            + "ISNULL(SUM(CASE WHEN ((T.ProductID IS NOT NULL AND P.IsActive=" + SBase.Utils.SQLBoolean(true) + ") OR T.LevyID IS NOT NULL) AND T.DateEffective <= @Date THEN T.Amount END), 0) AS Charges , "
                            + "ISNULL(SUM(CASE WHEN T.ExpenseTypeID IS NOT NULL AND ET.ShowRefund = " + SBase.Utils.SQLBoolean(false) + " AND T.DateEffective <= @Date THEN T.Amount ELSE 0 END), 0) AS Expenses , "
                            + "ISNULL(SUM(CASE WHEN T.ExpenseTypeID IS NOT NULL AND ET.ShowRefund = " + SBase.Utils.SQLBoolean(true) + " AND T.DateCreated <= @Date THEN T.Amount ELSE 0 END), 0) AS Refunds , "
                            + "ISNULL(SUM(CASE WHEN T.PaymentTypeID IS NOT NULL AND T.DateCreated <= @Date THEN T.Amount END), 0) AS Payments";

                // SQL Server does not allow column aliases in HAVING, so the four expressions are
                // repeated. The grouped totals are added and rounded to two places: a group whose
                // totals add to 0.004 rounds to 0.00 and is dropped. Any change to strColumns must
                // be copied here.
                var strHaving = " HAVING ROUND( ISNULL(SUM(CASE WHEN ((T.ProductID IS NOT NULL AND P.IsActive=" + SBase.Utils.SQLBoolean(true) + ") OR T.LevyID IS NOT NULL) AND T.DateEffective <= @Date THEN T.Amount END), 0) "
                            + "+ ISNULL(SUM(CASE WHEN T.ExpenseTypeID IS NOT NULL AND ET.ShowRefund = " + SBase.Utils.SQLBoolean(false) + " AND T.DateEffective <= @Date THEN T.Amount ELSE 0 END), 0) "
                            + "+ ISNULL(SUM(CASE WHEN T.ExpenseTypeID IS NOT NULL AND ET.ShowRefund = " + SBase.Utils.SQLBoolean(true) + " AND T.DateCreated <= @Date THEN T.Amount ELSE 0 END), 0) "
                            + "+ ISNULL(SUM(CASE WHEN T.PaymentTypeID IS NOT NULL AND T.DateCreated <= @Date THEN T.Amount END), 0), 2) <> 0";

                // LEFT JOINs keep transactions that have no expense type or product. For those,
                // ET.ShowRefund and P.IsActive are NULL, fail every equality test, and so add only
                // to the categories that do not test them.
                var strFrom = " FROM SdTransactions T "
                            + "LEFT JOIN GarletorExpenseTypes ET ON ET.ExpenseTypeID = T.ExpenseTypeID "
                            + "LEFT JOIN GarletorProducts P ON P.ProductID = T.ProductID "
                            + "WHERE T.Cancel_TransactionID IS NULL";
                // has account id
                var strSQL = "SELECT "
                           + " T.AccountID "
                           + ", (SELECT A.Name FROM " + GarletorCache.GetSharedTableName("SdAccounts") + " A WHERE A.AccountID = T.AccountID) AS AccName"
                           + strColumns
                           + strFrom
                           + " AND T.AccountID IS NOT NULL"
                           + " GROUP BY T.AccountID"
                           + strHaving
                           + " ORDER BY AccName ASC";

                // The semicolon ends the account statement so both SELECTs run in one batch and
                // return two result sets from one reader, both bound to the same @Date. The guest
                // statement takes only transactions with no AccountID, so no transaction is
                // counted in both sets. Its name is "Firstname Lastname", with 'Unknown' for a
                // missing last name and an empty string for a missing first name.
                strSQL += ";";

                // has reservation and contact
                strSQL += "SELECT "
                        + "T.ReservationID "
                        + ", T.ContactID "
                        + ", (SELECT (ISNULL(C.Firstname, '') + ' ' + ISNULL(C.Lastname, 'Unknown')) FROM " + GarletorCache.GetSharedTableName("SdContacts") + " C WHERE C.ContactID = T.ContactID) AS ContName"
                        + strColumns
                        + strFrom
                        + " AND T.ReservationID IS NOT NULL AND T.ContactID IS NOT NULL AND T.AccountID IS NULL"
                        + " GROUP BY T.ReservationID, T.ContactID"
                        + strHaving
                        + " ORDER BY T.ReservationID ASC, ContName ASC";

                try
                {
                    // The using blocks dispose the reader, the command and the connection in
                    // reverse order, even when a read throws.
                    using (var cn = SBase.Utils.newConnection())
                    {
                        cn.Open();

                        using (var cmd = new SqlCommand(strSQL, cn))
                        {
                            // A single typed DateTime parameter serves every @Date reference in
                            // both statements.
                            cmd.Parameters.Add("@Date", SqlDbType.DateTime).Value = pDate;

                            using (var dr = cmd.ExecuteReader())
                            {
                                Structs.DebtorsBasedOnTransactionsItem Record;

                                // Account set columns: 0 is AccountID, 1 is the name, 2 to 5 are
                                // Charges, Expenses, Refunds and Payments. ReservationID and
                                // ContactID are set to -1 to mark an account row.
                                while (dr.Read())
                                {
                                    Record = new Structs.DebtorsBasedOnTransactionsItem();
                                    Record.ReservationID = -1;
                                    Record.ContactID = -1;
                                    Record.AccountID = SBase.Utils.SQLGetId(dr, 0);
                                    Record.Name = SBase.Utils.SQLGetString(dr, 1);
                                    Record.Charges = SBase.Utils.SQLGetDecimal(dr, 2);
                                    Record.Expenses = SBase.Utils.SQLGetDecimal(dr, 3);
                                    Record.Refunds = SBase.Utils.SQLGetDecimal(dr, 4);
                                    Record.Payments = SBase.Utils.SQLGetDecimal(dr, 5);
                                    Records.Add(Record);
                                }

                                // The guest rows are read whether or not any account row came back.
                                if (dr.NextResult())
                                {
                                    // The guest set has one more leading column, so every offset
                                    // moves up by one: ReservationID 0, ContactID 1, name 2,
                                    // totals 3 to 6. AccountID -1 marks these as guest rows.
                                    while (dr.Read())
                                    {
                                        Record = new Structs.DebtorsBasedOnTransactionsItem();
                                        Record.AccountID = -1;
                                        Record.ReservationID = SBase.Utils.SQLGetId(dr, 0);
                                        Record.ContactID = SBase.Utils.SQLGetId(dr, 1);
                                        Record.Name = SBase.Utils.SQLGetString(dr, 2);
                                        Record.Charges = SBase.Utils.SQLGetDecimal(dr, 3);
                                        Record.Expenses = SBase.Utils.SQLGetDecimal(dr, 4);
                                        Record.Refunds = SBase.Utils.SQLGetDecimal(dr, 5);
                                        Record.Payments = SBase.Utils.SQLGetDecimal(dr, 6);
                                        Records.Add(Record);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged as an SQL error before being wrapped and rethrown. Rows
                    // already read are discarded with the list, because the caller never receives
                    // it.
                    SBase.Utils.WriteLog(ex, SBase.Utils.LogType.SqlError);
                    throw new Exception("Could not load the debtors report", ex);
                }

                // An empty list means no account or guest group had a non-zero rounded balance at
                // pDate.
                return Records;
            }
        }
        #endregion
    }
}
