/*
 * Checks whether a reservation, its group or a conference can be checked out. One SQL query
 * returns a row for each reservation contact. Each row holds the contact's balance, the balances
 * of the reservation's Other, Agent and Agent2 accounts, and counts of their transactions not on
 * any uncancelled invoice. The private helpers return SQL fragments that are spliced into that
 * query, and they rely on the aliases T, R and C. GetAllowCheckOutMsg turns the rows into
 * BillingAccountDetails, sorts them into three warning groups by balance, invoicing and venue
 * settings, and builds the message text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using SBase;
using TCPClient.SPMS2CRS;
using Structs;

namespace BelraBex
{
    public class AllowCheckOut
    {
        /// <summary>
        /// Returns an unclosed correlated subquery over the reservation's uncancelled transactions.
        /// pFieldName selects the aggregate, such as "SUM(T.Amount)" or "COUNT(*)". The caller
        /// appends further AND filters and supplies the closing parentheses.
        /// </summary>
        private static string getResTranStr(string pFieldName)
        {
            return "SELECT " + pFieldName +" FROM SdTransactions T WHERE T.ReservationID = R.ReservationID AND T.Cancel_TransactionID IS NULL";
        }

        /// <summary>
        /// A guest transaction has no account and belongs to the row's contact. Otherwise the
        /// account is matched against the SQL expression in accString, such as
        /// "ISNULL(R.Agent_AccountID,-1)", so a NULL account is compared as -1 rather than as NULL.
        /// </summary>
        private static string getTranStr(bool pIsGuest,string accString)
        {
            if (pIsGuest)
            {
                return " AND T.AccountID IS NULL AND T.ContactID=C.ContactID";
            }
            else
            {
                return " AND T.AccountID="+accString;
            }
        }

        /// <summary>
        /// Sums the allocated, uncancelled payment lines on this account's invoices for the
        /// reservation whose own transaction has no reservation ID. ISNULL turns "no such lines"
        /// into 0. The caller adds this sum to the account's transaction total to form its balance.
        /// </summary>
        private static string getAllocStr(string accString)
        {
            return "(ISNULL((" + "SELECT SUM(SxInvoiceTransaction.Amount) FROM SxInvoiceTransaction WHERE SxInvoiceTransaction.InvoiceID IN " +
                                "(SELECT I.InvoiceID FROM SdInvoices I WHERE I.ReservationID=R.ReservationID AND I.AccountID=" + accString + ") " +
                                "AND SxInvoiceTransaction.IsCancelled="+ Utils.SQLBoolean(false) +" AND SxInvoiceTransaction.IsPayment=" + Utils.SQLBoolean(true) + " AND SxInvoiceTransaction.IsAllocated=" + Utils.SQLBoolean(true) + " AND ((SELECT SdTransactions.ReservationID FROM SdTransactions WHERE SdTransactions.TransactionID=SxInvoiceTransaction.TransactionID) IS NULL)"+
                             "),0))";
        }

        /// <summary>
        /// Leaves commission and share expense transactions, and any expense type flagged
        /// ShowRefund, out of the not-invoiced counts. Transactions with no expense type are kept.
        /// ToString("d") writes the enum's numeric value into the SQL.
        /// </summary>
        private static string getCommString()
        {
            return " AND (T.ExpenseTypeID IS NULL OR (T.ExpenseTypeID IS NOT NULL AND (T.ExpenseTypeID<>" + Enums.ExpenseTypes.Commission.ToString("d") + " AND T.ExpenseTypeID<>" + Enums.ExpenseTypes.Shares.ToString("d") + ") AND T.ExpenseTypeID NOT IN (SELECT GarletorExpenseTypes.ExpenseTypeID FROM GarletorExpenseTypes WHERE GarletorExpenseTypes.ShowRefund=" + Utils.SQLBoolean(true) + ")))";
        }

        /// <summary>
        /// Result is set to true whenever at least one contact or account is read, whether or not a
        /// warning follows. A check-out that needs confirming is signalled by a non-empty
        /// MessageText.
        /// </summary>
        public static ResponseStruct GetAllowCheckOutMsg(int pResID, bool pEntireGroup, bool pIsConference)
        {
            ResponseStruct retObj = new ResponseStruct() { Result = false, ID = -1, MessageText = "", CaptionText = "" };
            GarletorVenueInfo venueInfo = GarletorCache.ActiveVenue;
            BillingAccountDetails accItem;
            List<BillingAccountDetails> accsToDo = new List<BillingAccountDetails>();

            string msgStr = "";
            string haveBalNotInvStr = "";
            string haveBalStr = "";
            string notInvStr = "";
            int lastResID = -1;
            int thisResID = -1;

            try
            {
                // The reader below depends on these column positions: 0 contact ID; 1 to 3 the
                // Other, Agent and Agent2 account IDs; 4 contact balance; 5 to 7 account balances;
                // 8 contact not-invoiced count; 9 to 11 account not-invoiced counts; 12
                // ReservationID. When the venue uses ManageByInvoiceControl, the contact count
                // includes only transactions with no PaymentTypeID.
                string strSQL = "SELECT C.ContactID,R.Other_AccountID,R.Agent_AccountID,R.Agent2_AccountID," +
                                "((ISNULL((" + getResTranStr("SUM(T.Amount)") + getTranStr(true, "") + "),0))),"+
                                "((ISNULL((" + getResTranStr("SUM(T.Amount)") + getTranStr(false, "ISNULL(R.Other_AccountID,-1)") + "),0)) + (" + getAllocStr("ISNULL(R.Other_AccountID,-1)") + ")) AS BookedByAmount," +
                                "((ISNULL((" + getResTranStr("SUM(T.Amount)") + getTranStr(false, "ISNULL(R.Agent_AccountID,-1)") + "),0)) + (" + getAllocStr("ISNULL(R.Agent_AccountID,-1)") + ")) AS PayRespAmount," +
                                "((ISNULL((" + getResTranStr("SUM(T.Amount)") + getTranStr(false, "ISNULL(R.Agent2_AccountID,-1)") + "),0)) + (" + getAllocStr("ISNULL(R.Agent2_AccountID,-1)") + ")) AS PayResp2Amount," +
                                "(" + getResTranStr("COUNT(*)") + getCommString() + (venueInfo.ManageByInvoiceControl ? " AND PaymentTypeID IS NULL" : "") + getTranStr(true, "") + " AND T.TransactionID NOT IN (SELECT X.TransactionID FROM SxInvoiceTransaction X WHERE X.IsCancelled = " + Utils.SQLBoolean(false) + " AND x.InvoiceID IN (SELECT I.InvoiceID from SdInvoices I where i.ReservationID=r.ReservationID and I.ContactID=c.ContactID and i.IsCancelled =" + Utils.SQLBoolean(false) + "))) AS ContactIsInvoiced," +
                                "(" + getResTranStr("COUNT(*)") + getCommString() + getTranStr(false, "ISNULL(R.Other_AccountID,-1)") + " AND T.TransactionID NOT IN (SELECT X.TransactionID FROM SxInvoiceTransaction X WHERE X.IsCancelled = " + Utils.SQLBoolean(false) + " AND x.InvoiceID IN (SELECT I.InvoiceID from SdInvoices I where i.ReservationID=r.ReservationID and I.AccountID=ISNULL(R.Other_AccountID,-1) and i.IsCancelled =" + Utils.SQLBoolean(false) + "))) AS BookedByIsInvoiced," +
                                "(" + getResTranStr("COUNT(*)") + getCommString() + getTranStr(false, "ISNULL(R.Agent_AccountID,-1)") + " AND T.TransactionID NOT IN (SELECT X.TransactionID FROM SxInvoiceTransaction X WHERE X.IsCancelled = " + Utils.SQLBoolean(false) + " AND x.InvoiceID IN (SELECT I.InvoiceID from SdInvoices I where i.ReservationID=r.ReservationID and I.AccountID=ISNULL(R.Agent_AccountID,-1) and i.IsCancelled =" + Utils.SQLBoolean(false) + "))) AS PaymentRespIsInvoiced," +
                                "(" + getResTranStr("COUNT(*)") + getCommString() + getTranStr(false, "ISNULL(R.Agent2_AccountID,-1)") + " AND T.TransactionID NOT IN (SELECT X.TransactionID FROM SxInvoiceTransaction X WHERE X.IsCancelled = " + Utils.SQLBoolean(false) + " AND x.InvoiceID IN (SELECT I.InvoiceID from SdInvoices I where i.ReservationID=r.ReservationID and I.AccountID=ISNULL(R.Agent2_AccountID,-1) and i.IsCancelled =" + Utils.SQLBoolean(false) + "))) AS PaymentResp2IsInvoiced," +
                                "R.ReservationID";

                strSQL += " FROM SxReservationContacts C INNER JOIN SdReservations R ON R.ReservationID=C.ReservationID";

                // A conference takes every contact of the given reservation. Otherwise only
                // contacts with HaveAccount set are taken, either on this reservation or on every
                // active reservation whose ID or Group_ReservationID equals pResID.
                if (pIsConference)
                {

                    strSQL += " WHERE C.ReservationID=@ResID";
                }
                else
                {


                    strSQL += " WHERE C.HaveAccount = " + Utils.SQLBoolean(true);

                    if (pEntireGroup)
                    {
                        strSQL += " AND C.ReservationID IN (SELECT ReservationID FROM SdReservations WHERE ((Group_ReservationID IS NOT NULL AND Group_ReservationID=@ResID) OR ReservationID=@ResID) AND IsActive=" + Utils.SQLBoolean(true) + ")";
                    }
                    else
                    {
                        strSQL += " AND C.ReservationID=@ResID";
                    }
                }

                // A single @ResID parameter serves every place the WHERE clause names it, since
                // SQL Server reuses a named parameter.
                DBParam dbParam = new DBParam() { Name = "@ResID", DBType = SqlDbType.Int, Value = pResID  };

                using (SqlConnection conn = Utils.newConnection())
                {
                    using (SqlCommand cmd = new SqlCommand(strSQL, conn))
                    {
                        cmd.Parameters.Add(dbParam.Name, dbParam.DBType).Value = dbParam.Value;

                        conn.Open();
                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            // With no rows, accsToDo stays empty, Result stays false and the
                            // message is empty.
                            if (dr != null && dr.HasRows)
                            {
                                while (dr.Read())
                                {
                                    thisResID = Utils.SQLGetId(dr, 12);

                                    // Every row adds its contact. IsAllInvoiced is true when the
                                    // count of transactions not on an invoice is zero or less.
                                    accItem = new BillingAccountDetails() { ID = Utils.SQLGetId(dr, 0), Balance = Utils.SQLGetDecimal(dr, 4), IsAllInvoiced = (Utils.SQLGetId(dr, 8) <= 0), IsContact = true };
                                    accsToDo.Add(accItem);

                                        // The three accounts repeat on every contact row of a
                                        // reservation, so they are read only when the reservation
                                        // ID changes from the previous row. This assumes the rows
                                        // for one reservation come one after another.
                                        if (lastResID != thisResID)
                                        {
                                            lastResID = thisResID;

                                            accItem = new BillingAccountDetails() { ID = Utils.SQLGetId(dr, 1), Balance = Utils.SQLGetDecimal(dr, 5), IsAllInvoiced = (Utils.SQLGetId(dr, 9) <= 0), IsContact = false };
                                            // An ID of zero or below means the reservation has no
                                            // account in that role, so it is skipped.
                                            if (accItem.ID>0 && !accsToDo.Contains(accItem))
                                            {
                                                accsToDo.Add(accItem);
                                            }

                                            accItem = new BillingAccountDetails() { ID = Utils.SQLGetId(dr, 2), Balance = Utils.SQLGetDecimal(dr, 6), IsAllInvoiced = (Utils.SQLGetId(dr, 10) <= 0), IsContact = false };
                                            if (accItem.ID>0 && !accsToDo.Contains(accItem))
                                            {
                                                accsToDo.Add(accItem);
                                            }

                                            accItem = new BillingAccountDetails() { ID = Utils.SQLGetId(dr, 3), Balance = Utils.SQLGetDecimal(dr, 7), IsAllInvoiced = (Utils.SQLGetId(dr, 11) <= 0), IsContact = false };
                                            if (accItem.ID>0 && !accsToDo.Contains(accItem))
                                            {
                                                accsToDo.Add(accItem);
                                            }

                                        }
                                }
                            }
                        }
                    }
                }

                // Each entry falls into at most one list, tested in order. A balance with
                // transactions not yet invoiced is always listed. A balance with everything
                // invoiced is listed only if the venue disallows check-out with a balance. A zero
                // balance with transactions not invoiced is listed only if the venue disallows
                // check-out without an invoice. For example, an account owing 150 with 2
                // transactions not invoiced goes in the first list. A zero balance with nothing
                // left to invoice is never listed.
                if (accsToDo.Count > 0)
                {
                    retObj.Result = true;
                    foreach(BillingAccountDetails accDetails in accsToDo)
                    {
                        if (!GarletorCache.IsZero(accDetails.Balance) && !accDetails.IsAllInvoiced)
                        {
                            if (accDetails.IsContact)
                            {
                                // Contacts are named through GarletorContact and accounts through
                                // GarletorAccount, one name per line.
                                haveBalNotInvStr += GarletorContact.GetNameSurname(accDetails.ID);
                            }
                            else
                            {
                                haveBalNotInvStr += GarletorAccount.GetName(accDetails.ID);
                            }
                            haveBalNotInvStr += "\n";
                        }
                        else if (!GarletorCache.IsZero(accDetails.Balance) && accDetails.IsAllInvoiced && !venueInfo.AllowCheckOutWithBalance)
                        {
                            if (accDetails.IsContact)
                            {
                                haveBalStr += GarletorContact.GetNameSurname(accDetails.ID);
                           
                            }
                            else
                            {
                                haveBalStr += GarletorAccount.GetName(accDetails.ID);

                            }
                            haveBalStr += "\n";
                        }
                        else if (GarletorCache.IsZero(accDetails.Balance) && !accDetails.IsAllInvoiced && !venueInfo.AllowCheckOutWithoutInvoice)
                        {
                            if (accDetails.IsContact)
                            {
                                notInvStr += GarletorContact.GetNameSurname(accDetails.ID);

                            }
                            else
                            {
                                notInvStr += GarletorAccount.GetName(accDetails.ID);

                            }
                            notInvStr += "\n";

                        }
                    }
                    // Sections appear in a fixed order, with a blank line after the first one. The
                    // text ends with the question that asks the user to confirm.
                    if (!string.IsNullOrEmpty(haveBalNotInvStr) || !string.IsNullOrEmpty(haveBalStr) || !string.IsNullOrEmpty(notInvStr))
                    {
                        if (!string.IsNullOrEmpty(haveBalNotInvStr))
                        {
                            msgStr = "The following accounts have an amount outstanding and there are transactions that are not on an invoice for:\n";
                            msgStr += haveBalNotInvStr + "\n";
                        }
                        if (!string.IsNullOrEmpty(haveBalStr))
                        {
                            msgStr += "The following accounts have an amount outstanding for:\n";
                            msgStr += haveBalStr;
                        }
                        if (!string.IsNullOrEmpty(notInvStr))
                        {
                            msgStr += "The following accounts have transactions that are not on an invoice for:\n";
                            msgStr += notInvStr;
                        }
                        msgStr += "\nChange Status to Active Out ?";
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.WriteLog(ex, Utils.LogType.DataError);
                throw new Exception("Could not check the balances for check-out", ex);
            }

            // msgStr is still empty when no entry was listed, which tells the caller nothing
            // blocks check-out.
            retObj.MessageText = msgStr;
            return retObj;
        }
    }
}
