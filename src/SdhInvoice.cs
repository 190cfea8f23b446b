/*
 * Collects transaction ids in memory until SaveInvoice writes them. SaveInvoice takes an invoice
 * id from GarletorSequence. It then runs one batch on one connection: the SdInvoices header,
 * copied from the first transaction's reservation, contact and account, and one
 * SxInvoiceTransaction line per transaction. With no transactions it returns false and never
 * touches the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SBase;

namespace BelraBex
{
    /// <summary>
    /// An invoice being put together from transactions, written by SaveInvoice.
    /// </summary>
    public class SdhInvoice
    {
        #region Properties

        /// <summary>
        /// The transaction ids on the invoice; null until the first is added.
        /// </summary>
        public List<int> Transactions { get { return mTransactions; } set { mTransactions = value; } }
        public string Comments { get { return mComments; } set { mComments = value; } }

        private List<int> mTransactions;
        private string mComments = string.Empty;

        #endregion

        #region Methods

        /// <summary>
        /// Creates the list on first use. A repeated id stays in the list but produces only one
        /// line, because the lines are selected with IN.
        /// </summary>
        public void AddTransaction(int pTransactionID)
        {
            if (mTransactions == null)
                mTransactions = new List<int>();
            mTransactions.Add(pTransactionID);
        }

        /// <summary>
        /// Writes the invoice to SdInvoices, for the reservation, guest and account of its first
        /// transaction, and its lines to SxInvoiceTransaction. pFullInvoiceNo is the number it got.
        /// </summary>
        public bool SaveInvoice(int pActiveUserID, DateTime pInvoiceDate, out string pFullInvoiceNo)
        {
            pFullInvoiceNo = string.Empty;
            if (mTransactions == null || mTransactions.Count == 0)
                return false;

            try
            {
                // The id is taken before the insert, so an insert that fails still uses it up and
                // leaves a gap in the invoice numbers.
                int lInvoiceID = GarletorSequence.GetNextValue("SdInvoices");
                // Worked example: id 42 gives INV000042. Ids above 999999 keep all their digits,
                // so 1234567 gives INV1234567.
                string lFullInvoiceNo = "INV" + lInvoiceID.ToString("000000");
                List<string> lTransParams = new List<string>();
                using (SqlConnection lConn = Utils.newConnection())
                {
                    using (SqlCommand lComm = new SqlCommand())
                    {
                        // Each id gets its own parameter (@T0, @T1, and so on), so no id is
                        // written into the SQL text. @T0 is the first id added, and its row
                        // supplies the header's reservation, contact and account.
                        for (int i = 0; i < mTransactions.Count; i++)
                        {
                            lTransParams.Add("@T" + i);
                            lComm.Parameters.Add("@T" + i, SqlDbType.Int).Value = mTransactions[i];
                        }
                        // Both inserts run as one batch. A line's IsPayment is true only when its
                        // transaction has a PaymentTypeID, and every line starts neither allocated
                        // nor cancelled.
                        lComm.CommandText = "INSERT INTO SdInvoices (InvoiceID,InvoiceNo,InvoiceDate,Comments,UserID,ReservationID,ContactID,AccountID,IsCancelled) " +
                            "SELECT @InvoiceID,@InvoiceNo,@InvoiceDate,@Comments,@UserID,ReservationID,ContactID,AccountID," + Utils.SQLBoolean(false) + " FROM SdTransactions WHERE TransactionID=@T0;" +
                            "INSERT INTO SxInvoiceTransaction (InvoiceID,TransactionID,Amount,IsPayment,IsAllocated,IsCancelled) " +
                            "SELECT @InvoiceID,TransactionID,Amount,CASE WHEN PaymentTypeID IS NULL THEN " + Utils.SQLBoolean(false) + " ELSE " + Utils.SQLBoolean(true) + " END," +
                            Utils.SQLBoolean(false) + "," + Utils.SQLBoolean(false) + " FROM SdTransactions WHERE TransactionID IN (" + string.Join(",", lTransParams) + ")";
                        lComm.Connection = lConn;
                        lComm.Parameters.Add("@InvoiceID", SqlDbType.Int).Value = lInvoiceID;
                        lComm.Parameters.Add("@InvoiceNo", SqlDbType.NVarChar, 20).Value = lFullInvoiceNo;
                        lComm.Parameters.Add("@InvoiceDate", SqlDbType.DateTime).Value = pInvoiceDate;
                        // Null comments are stored as an empty string.
                        lComm.Parameters.Add("@Comments", SqlDbType.NVarChar).Value = mComments ?? string.Empty;
                        lComm.Parameters.Add("@UserID", SqlDbType.Int).Value = Utils.SQLSetIdParm(pActiveUserID);
                        lConn.Open();
                        lComm.ExecuteNonQuery();
                    }
                }
                // Set only after the batch has run without error, so when an exception is thrown
                // the out value is still empty.
                pFullInvoiceNo = lFullInvoiceNo;
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception("Could not save the invoice", ex);
            }
        }

        #endregion
    }
}
