/*
 * Builds the deposit-ledger view of one SdSalesRecon day-end. It starts from the balances
 * DayEndAnalysisClass.GetAccountingLedgerBalances returns. Then, on one connection, it reads three
 * things: the first day-end that has a deposit-ledger opening, the dates of this day-end and of
 * the one before, and the uncancelled payments in range. The dates must be read first, because
 * they bound the DateEffective window of the payment query. Any failure is rethrown with the
 * day-end id in the message and the original as inner exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SBase;
using Structs;
using BelraBex;

namespace GarletorTCP
{
    public static class GarletorMonthEnds
    {
        /// <summary>
        /// What the deposit ledger of a day-end reads: its date and the previous day-end's, the
        /// first day-end with deposit-ledger opening balances (-1 when none), the opening (the
        /// previous day-end's closing) and the uncancelled payments of this day-end or effective
        /// since the previous one.
        /// </summary>
        public static AccountingReconStruct GetDepositLedgerReportData(int pReconID)
        {
            // Whatever this call sets, the lines below overwrite Transactions, MinReconID,
            // ReconDate and PrevReconDate.
            AccountingReconStruct lData = DayEndAnalysisClass.GetAccountingLedgerBalances(pReconID);
            // A fresh list, so a day-end with no payments still returns an empty list to iterate,
            // not one left over from the balances call.
            lData.Transactions = new List<AccountingTransStruct>();
            try
            {
                using (SqlConnection lConn = Utils.newConnection())
                {
                    lConn.Open();
                    // MIN over no rows is NULL, which ISNULL turns into -1.
                    using (SqlCommand lComm = new SqlCommand("SELECT ISNULL(MIN(SalesReconID),-1) FROM SdSalesRecon WHERE DepositLedger_Opening IS NOT NULL", lConn))
                        lData.MinReconID = Convert.ToInt32(lComm.ExecuteScalar());

                    // A day-end without a row leaves both dates unset.
                    using (SqlCommand lComm = new SqlCommand("SELECT SalesReconDate," +
                        "(SELECT TOP 1 R2.SalesReconDate FROM SdSalesRecon R2 WHERE R2.SalesReconID<@ReconID ORDER BY R2.SalesReconID DESC) " +
                        "FROM SdSalesRecon WHERE SalesReconID=@ReconID", lConn))
                    {
                        // The subquery takes the row with the highest SalesReconID below this one,
                        // so ids, not dates, decide which day-end is the previous one. For the
                        // first day-end it returns NULL.
                        lComm.Parameters.Add("@ReconID", SqlDbType.Int).Value = pReconID;
                        using (SqlDataReader lReader = lComm.ExecuteReader())
                        {
                            if (lReader.Read())
                            {
                                lData.ReconDate = Utils.SQLGetDateTime(lReader, 0);
                                lData.PrevReconDate = Utils.SQLGetDateTime(lReader, 1);
                            }
                        }
                    }

                    // The deposit rules read an unset day-end as 0.
                    using (SqlCommand lComm = new SqlCommand("SELECT TransactionID,SalesReconID,ReservationID,AccountID,PaymentTypeID," +
                        "ISNULL(DebtorsDayEndID,0),ISNULL(InHouseDayEndID,0),DateEffective,DateCreated,IsReversal,Amount,Description " +
                        "FROM SdTransactions WHERE PaymentTypeID IS NOT NULL AND Cancel_TransactionID IS NULL " +
                        "AND (SalesReconID=@ReconID OR (DateEffective>@PrevReconDate AND DateEffective<=@ReconDate)) ORDER BY TransactionID", lConn))
                    {
                        // Worked example: the previous day-end dated the 3rd at 18:00 and this one
                        // the 4th at 18:00 take payments effective after the first time and up to
                        // and including the second. Payments already stamped with this
                        // SalesReconID are included whatever their date. Rows with a
                        // Cancel_TransactionID, and charges without a PaymentTypeID, are never
                        // included.
                        lComm.Parameters.Add("@ReconID", SqlDbType.Int).Value = pReconID;
                        lComm.Parameters.Add("@ReconDate", SqlDbType.DateTime).Value = Utils.SQLSetDateTimeParm(lData.ReconDate);
                        lComm.Parameters.Add("@PrevReconDate", SqlDbType.DateTime).Value = Utils.SQLSetDateTimeParm(lData.PrevReconDate);
                        using (SqlDataReader lReader = lComm.ExecuteReader())
                        {
                            while (lReader.Read())
                            {
                                // Rows arrive in TransactionID order. IsReversal goes through
                                // Convert.ToBoolean on the raw value, and Convert.ToBoolean throws
                                // on DBNull, so a NULL there ends up in the wrapping catch below.
                                lData.Transactions.Add(new AccountingTransStruct()
                                {
                                    TransactionID = Utils.SQLGetId(lReader, 0),
                                    ReconID = Utils.SQLGetId(lReader, 1),
                                    ReservationID = Utils.SQLGetId(lReader, 2),
                                    AccountID = Utils.SQLGetId(lReader, 3),
                                    PaymentTypeID = Utils.SQLGetId(lReader, 4),
                                    DebtorsDayEnd = Utils.SQLGetId(lReader, 5),
                                    InHouseDayEnd = Utils.SQLGetId(lReader, 6),
                                    EffectiveDate = Utils.SQLGetDateTime(lReader, 7),
                                    CreatedDate = Utils.SQLGetDateTime(lReader, 8),
                                    IsReversal = Convert.ToBoolean(lReader.GetValue(9)),
                                    Amount = Utils.SQLGetDecimal(lReader, 10),
                                    Description = Utils.SQLGetString(lReader, 11)
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The caller sees which day-end failed, with the database error kept as the inner
                // exception.
                throw new Exception("Could not load the deposit ledger of day-end " + pReconID, ex);
            }
            return lData;
        }
    }
}
