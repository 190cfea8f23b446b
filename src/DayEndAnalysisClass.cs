/*
 * Builds the day-end screens and deposit-ledger report from the SQL Server tables SdSalesRecon,
 * SdReservations and SdTransactions, and posts outstanding room charges at day end. loadDayEnds,
 * getLastDayEndDate and GetAccountingLedgerBalances each open their own connection, read one query
 * and map columns by position into models or structs. formatStringForDayEnd turns every money
 * figure into en-US text before it is shown. DepositLedgerPrintReport builds the summary rows of
 * the deposit ledger from an AccountingReconStruct that the caller has already loaded.
 * DepositLedgerPrintReportSubItems expands one of those rows into per-transaction lines, using the
 * same TransIsDepositReceived and TransIsDepositApplied tests as the totals.
 */
using SBase;
using GarletorReceipting;
using GarletorTCP;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Drawing.Printing;
using System.Globalization;
using Structs;
using static Zapper.Utils;
using JsonConverters;
using TCP;
using System.Management;
using System.Windows.Forms;
using System.Net.NetworkInformation;

namespace BelraBex
{
    public partial class DayEndAnalysisClass
    {
        #region Constants

        private const string mSuppliersGLCode = "Suppliers";

        #endregion Constants

        public static string formatStringForDayEnd(decimal pInput)
        {
            try
            {
                // The "N" format with the en-US culture gives comma group separators and two
                // decimals whatever the machine's culture is, so 1234.5 becomes "1,234.50" and -20
                // becomes "-20.00".
                return pInput.ToString("N", new CultureInfo("en-US"));
            }
            catch (Exception ex)
            {
                // Wraps any formatting failure so callers see one message with the original
                // exception kept as InnerException.
                throw new Exception("Could not format string", ex);
            }
        }
        /// <summary>
        /// Returns day-end rows newest first, with numbers already formatted as text. A pFrom of
        /// zero or more selects a 30-row window by RowNum; a negative pFrom returns every row.
        /// pSpecialText replaces the closing-stock marker.
        /// </summary>
        public static List<DayEndDataTableModel> loadDayEnds(int pFrom, string pSpecialText)
        {
            List<DayEndDataTableModel> lDayEnds = new List<DayEndDataTableModel>();
            try
            {
                int dayEndId;
                DayEndDataTableModel e;
                // Columns are read back by position below, so their order here must match the
                // indexes used in the loop. Index 8 is the creator's full name, index 10 is the
                // 'X' closing-stock marker and index 16 is DateExported.
                string mySQLSelect =
                    "SELECT SalesReconID,SalesReconDate,OpeningBalance,ClosingBalance," +
                        "TotalExpenses,TotalSales,TotalPayments,DayEndTotal," +
                        "(SELECT (SdUsers.Username + ' ' +  SdUsers.Lastname) FROM SdUsers WHERE SdUsers.UserID=DayEnds.CreatedUserID)," +
                        "CreatedDate,(SELECT CASE WHEN EXISTS (SELECT DayEndID FROM SdClosingStock WHERE DayEndID = DayEnds.SalesReconID) THEN 'X' END)," +
                        "TB_Opening,TB_Revenue,TB_NonRevenue,TB_Deposit,TB_Closing,DateExported";
                // ROW_NUMBER counts from 1 over SalesReconID descending, so pFrom 31 yields RowNum
                // 31 to 60, the day ends ranked 31st to 60th newest. pFrom is concatenated into
                // the SQL text, not passed as a parameter.
                if (pFrom >= 0)
                    mySQLSelect += " FROM(SELECT ROW_NUMBER() OVER(ORDER BY SalesReconID DESC) AS RowNum, * FROM SdSalesRecon) AS DayEnds WHERE RowNum >= " + pFrom + " AND RowNum < " + (pFrom + 30) + " ORDER BY RowNum";
                else
                    mySQLSelect += " FROM SdSalesRecon AS DayEnds ORDER BY SalesReconID DESC";
                using (var sqlcon = SBase.Utils.newConnection())
                {
                    sqlcon.Open();
                    using (SqlCommand mycommand = new SqlCommand(mySQLSelect, sqlcon))
                    {
                        using (SqlDataReader myreader = mycommand.ExecuteReader())
                        {
                            while (myreader.Read())
                            {
                                e = new DayEndDataTableModel();

                                dayEndId = SBase.Utils.SQLGetId(myreader, 0);
                                // A row is mapped only when the id read from column 0 is zero or
                                // more; any other row is skipped.
                                if (dayEndId >= 0)
                                {
                                    string strClosedStock = SBase.Utils.SQLGetString(myreader, 10);
                                    // The subquery returns 'X' only when SdClosingStock has a row
                                    // for this day end. The caller's pSpecialText is shown in that
                                    // case; otherwise the value read is kept as it is.
                                    if (!string.IsNullOrEmpty(strClosedStock) &&
                                        strClosedStock.ToLower().Trim() == "x")
                                    {
                                        strClosedStock = pSpecialText;
                                    }
                                    DateTime createdDate = SBase.Utils.SQLGetDateTime(myreader, 9);
                                    DateTime exportedDate = SBase.Utils.SQLGetDateTime(myreader, 16);

                                    e.ID = dayEndId.ToString();
                                    e.DateClosed = SBase.Utils.SQLGetDateTime(myreader, 1).ToString();
                                    // The indexes are not in property order: opening is 2, sales
                                    // 5, expenses 4, payments 6, day-end total 7 and closing 3,
                                    // matching the SELECT list.
                                    e.OpeningBalance = formatStringForDayEnd(SBase.Utils.SQLGetDecimal(myreader, 2));
                                    e.totalsales = formatStringForDayEnd(SBase.Utils.SQLGetDecimal(myreader, 5));
                                    e.totalexpenses = formatStringForDayEnd(SBase.Utils.SQLGetDecimal(myreader, 4));
                                    e.totalpayments = formatStringForDayEnd(SBase.Utils.SQLGetDecimal(myreader, 6));
                                    e.dayendtotal = formatStringForDayEnd(SBase.Utils.SQLGetDecimal(myreader, 7));
                                    e.closingbalance = formatStringForDayEnd(SBase.Utils.SQLGetDecimal(myreader, 3));
                                    e.CreatedUser = SBase.Utils.SQLGetString(myreader, 8);
                                    // A date equal to SqlDateTime.MinValue is treated as not set
                                    // and shown as an empty string, and the same applies to the
                                    // export date below.
                                    e.dateCreated = (createdDate != SqlDateTime.MinValue) ? createdDate.ToString() : "";
                                    e.dateExported = (exportedDate != SqlDateTime.MinValue) ? exportedDate.ToString() : "";
                                    e.StockClosed = strClosedStock;
                                    // Columns 11 to 15 are the TB_ trial-balance figures,
                                    // formatted the same way as the other amounts.
                                    e.TBOpeningBalance = formatStringForDayEnd(SBase.Utils.SQLGetDecimal(myreader, 11));
                                    e.Revenue = formatStringForDayEnd(SBase.Utils.SQLGetDecimal(myreader, 12));
                                    e.NonRevenue = formatStringForDayEnd(SBase.Utils.SQLGetDecimal(myreader, 13));
                                    e.DepositActivity = formatStringForDayEnd(SBase.Utils.SQLGetDecimal(myreader, 14));
                                    e.TBClosingBalance = formatStringForDayEnd(SBase.Utils.SQLGetDecimal(myreader, 15));

                                    lDayEnds.Add(e);
                                }
                            }
                        }
                    }
                }
                return lDayEnds;
            }
            catch (Exception ex)
            {
                // Any SQL, reading or formatting error is rethrown wrapped, so a caller either
                // gets the whole list or none of it.
                throw new Exception("Could not load Day Ends", ex);
            }
        }

        /// <summary>
        /// Gets the SalesReconDate of the day end with the highest SalesReconID. If the table is
        /// empty, the SqlDateTime.MinValue sentinel set below is returned instead of throwing.
        /// </summary>
        public static DateTime getLastDayEndDate()
        {
            DateTime lastDayEndDate = SqlDateTime.MinValue.Value;
            try
            {
                // Only the first row of this descending list is read, so the rest of the result is
                // ignored.
                string mySQLSelect = "SELECT SalesReconDate FROM " + 
                    "SdSalesRecon ORDER BY SalesReconID DESC";
                using (var sqlcon = SBase.Utils.newConnection())
                {
                    sqlcon.Open();
                    using (SqlCommand mycommand = new SqlCommand(mySQLSelect, sqlcon))
                    {
                        using (SqlDataReader myreader = mycommand.ExecuteReader())
                        {
                            if (myreader.Read())
                            {
                                lastDayEndDate = SBase.Utils.SQLGetDateTime(myreader, 0);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not load Month End Date", ex);
            }
            return lastDayEndDate;
        }

        /// <summary>
        /// Loads ledger openings for one recon. Deposit and in-house openings are the closing
        /// values of the previous recon, the one with the highest SalesReconID below
        /// pAccountingLedgerReconID. Debtor and overall balances come from the recon's own row.
        /// </summary>
        public static AccountingReconStruct GetAccountingLedgerBalances(int pAccountingLedgerReconID)
        {
            AccountingReconStruct ledgerBalances = new AccountingReconStruct();
            try
            {
                // The two correlated subqueries repeat the same previous-recon lookup. For recon
                // 12 they read the closing columns of the highest existing id below 12, such as
                // 11. Table names come from GarletorCache.GetSharedTableName. NOLOCK lets the
                // reads proceed without waiting on locks held by open transactions.
                string strSQL = "SELECT " +
                                "(SELECT DepositLedger_Closing FROM " + GarletorCache.GetSharedTableName("SdSalesRecon") + " (NOLOCK) WHERE SalesReconID = " +
                                "(SELECT TOP 1 (SalesReconID) FROM " + GarletorCache.GetSharedTableName("SdSalesRecon") + " R2 (NOLOCK) WHERE R2.SalesReconID < " + pAccountingLedgerReconID + " ORDER BY R2.SalesReconID DESC)), " +
                                "(SELECT InHouseLedger_Closing FROM " + GarletorCache.GetSharedTableName("SdSalesRecon") + " (NOLOCK) WHERE SalesReconID = " +
                                "(SELECT TOP 1 (SalesReconID) FROM " + GarletorCache.GetSharedTableName("SdSalesRecon") + " R2 (NOLOCK) WHERE R2.SalesReconID < " + pAccountingLedgerReconID + " ORDER BY R2.SalesReconID DESC)), " +
                                "DebtorLedger_Opening, DebtorLedger_Closing, OpeningBalance " +
                                "FROM " + GarletorCache.GetSharedTableName("SdSalesRecon") + " (NOLOCK) WHERE SalesReconID = " + pAccountingLedgerReconID;

                using (SqlConnection connection = SBase.Utils.newConnection())
                {
                    using (SqlCommand cmd = new SqlCommand(strSQL, connection))
                    {
                        connection.Open();
                        using (SqlDataReader myreader = cmd.ExecuteReader())
                        {
                            // If no recon has that id, nothing is read and the struct is returned
                            // with its default values.
                            if (myreader.Read())
                            {
                                ledgerBalances.DepositLedgerOpening = SBase.Utils.SQLGetDecimal(myreader, 0);
                                ledgerBalances.InHouseLedgerOpening = SBase.Utils.SQLGetDecimal(myreader, 1);
                                ledgerBalances.DebtorLedgerOpening = SBase.Utils.SQLGetDecimal(myreader, 2);
                                ledgerBalances.DebtorLedgerClosing = SBase.Utils.SQLGetDecimal(myreader, 3);
                                ledgerBalances.OpeningBalance = SBase.Utils.SQLGetDecimal(myreader, 4);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is logged to the POS log before it is wrapped and rethrown, so it is
                // recorded even if the caller handles the new exception.
                SBase.Utils.WriteLog(ex, SBase.Utils.LogType.POS);
                throw new Exception("Could not load the ledger balances", ex);
            }

            return ledgerBalances;
        }

        #region Day End Transactions
        /// <summary>
        /// Posts room charges for active, arrived reservations that are not Departed or ActiveOut
        /// and have fewer non-zero, uncancelled charges of product type 0 than nights booked.
        /// Example: a 3-night stay with 2 such charges is charged again.
        /// </summary>
        public static bool DayEndGenTransButton(int pActiveUserID)
        {
            // Set only once a charge has been posted, so false means no reservation qualified.
            bool lChargesMade = false;
            
            // Read once before the query; its default rate name is used for reservations that have
            // none.
            GarletorVenueInfo lActiveVenue = GarletorCache.ActiveVenue; 

            try
            {
                //get reservations should be checked that are still active but
                //past the day end date to ensure that the correct charges
                //are generated and have all details included
                string mySQLSelect =
                    "SELECT ProductID,RateNameID,Adults,Child1,Child2,Child3,Conf_ReservationID," +
                        "CustomRateID,DateArrival,DateDepart,IsConfRoom,ReservationID,Group_ReservationID,ChargeMaster," +
                        "(SELECT G.Agent_AccountID FROM SdReservations G WHERE G.ReservationID=SdReservations.Group_ReservationID),Agent_AccountID," +
                        "TempStorage " +
                        "FROM SdReservations WHERE SdReservations.IsActive=" + SBase.Utils.SQLBoolean(true) + " " +
                        "AND SdReservations.DateArrival<=@DateArrival " +
                        "AND SdReservations.ReservationStatusID<>" + (int)Enums.ReservationStatus.ActiveOut + " AND SdReservations.ReservationStatusID<>" + (int)Enums.ReservationStatus.Departed + " " +
                        "AND (DATEDIFF(dd, SdReservations.DateArrival, SdReservations.DateDepart) > " +
                        "(SELECT COUNT(*) FROM SdTransactions " +
                        "INNER JOIN GarletorProducts ON SdTransactions.ProductID=GarletorProducts.ProductID " +
                        "INNER JOIN GarletorProductTypes ON GarletorProducts.ProductTypeID=GarletorProductTypes.ProductTypeID " +
                        "WHERE GarletorProductTypes.ProductTypeType=0 AND SdTransactions.Amount<>0 " +
                        "AND SdTransactions.Cancel_TransactionID IS NULL " +
                        "AND SdTransactions.TransferedFrom_ReservationID=SdReservations.ReservationID))";



                int lGroupReservationID;
                List<ChargeInfo> lChargeList = new List<ChargeInfo>();
                ChargeInfo lChargeInfo;
                SdhTransactionGenerate chargeHandler = new SdhTransactionGenerate(true);

                using (SqlConnection lConnection = SBase.Utils.newConnection())
                {
                    lConnection.Open();
                    SqlCommand lCommand = new SqlCommand(mySQLSelect, lConnection);
                    // Today's date with no time, so reservations arriving any time today or
                    // earlier are included.
                    lCommand.Parameters.Add("@DateArrival", SqlDbType.DateTime).Value = DateTime.Today.Date;
                    using (SqlDataReader lReader = lCommand.ExecuteReader())
                    {
                        while (lReader.Read())
                        {
                            lChargeInfo = new ChargeInfo();
                            lChargeInfo.ProductID = SBase.Utils.SQLGetId(lReader, 0);
                            lChargeInfo.RateNameID = SBase.Utils.SQLGetId(lReader, 1);
                            // These columns are converted with Convert rather than the SBase
                            // helpers, so a NULL in them throws and is reported as a failed
                            // generation.
                            lChargeInfo.Adults = Convert.ToInt16(lReader["Adults"]);
                            lChargeInfo.Child1 = Convert.ToInt16(lReader["Child1"]);
                            lChargeInfo.Child2 = Convert.ToInt16(lReader["Child2"]);
                            lChargeInfo.Child3 = Convert.ToInt16(lReader["Child3"]);
                            lChargeInfo.ConfResID = SBase.Utils.SQLGetId(lReader, 6);
                            lChargeInfo.CustomRateID = SBase.Utils.SQLGetId(lReader, 7);
                            lChargeInfo.DateArrival = SBase.Utils.SQLGetDateTime(lReader, 8);
                            lChargeInfo.DateDeparture = SBase.Utils.SQLGetDateTime(lReader, 9);
                            lChargeInfo.IsConfRoom = Convert.ToBoolean(lReader["IsConfRoom"]);
                            lChargeInfo.Original_ReservationID = SBase.Utils.SQLGetId(lReader, 11);
                            lGroupReservationID = SBase.Utils.SQLGetId(lReader, 12);
                            // Group members flagged ChargeMaster are charged to the group master
                            // reservation and to the master's agent account (column 14). Other
                            // reservations are charged to themselves and their own agent account
                            // (column 15).
                            if (lGroupReservationID > 0 && Convert.ToBoolean(lReader["ChargeMaster"]))
                            {
                                lChargeInfo.ChargeTo_ReservationID = lGroupReservationID;
                                lChargeInfo.ChargeTo_AccountID = SBase.Utils.SQLGetId(lReader, 14);
                            }
                            else
                            {
                                lChargeInfo.ChargeTo_ReservationID = lChargeInfo.Original_ReservationID;
                                lChargeInfo.ChargeTo_AccountID = SBase.Utils.SQLGetId(lReader, 15);
                            }

                            lChargeInfo.DoSave = true;
                            lChargeInfo.IsQuote = false;

                            lChargeInfo.IsTempStorage = Convert.ToBoolean(lReader["TempStorage"]);

                            // A missing rate name (zero or less) falls back to the active venue's
                            // default reservation rate name.
                            if (lChargeInfo.RateNameID <= 0)
                            {
                                lChargeInfo.RateNameID = lActiveVenue.DefaultReservationRateNameID;
                            }

                            lChargeList.Add(lChargeInfo);
                        }
                    }
                }

                // Charges are posted only after the reader and its connection are disposed, so no
                // posting runs while this query's reader is still open.
                foreach (var tempChargeInfo in lChargeList)
                {
                    // One charge call per selected reservation. The flags are passed as given, and
                    // a failure stops the loop and is wrapped below.
                    chargeHandler.ChargeReservation(tempChargeInfo, pActiveUserID, true, false);
                    lChargesMade = true;
                }

                return lChargesMade;
            }
            catch (Exception ex)
            {
                throw new Exception("Could not generate transactions", ex);
            }
        }
        #endregion Day End Transactions

        /// <summary>
        /// True only for a payment booked in this recon against a reservation, effective after the
        /// recon date and captured after the previous recon date. An example is a payment in recon
        /// 12 for reservation 55, captured after the previous day end, effective after day end 12.
        /// Transactions that count as deposits-ledger movements for this recon are excluded first.
        /// </summary>
        public static bool TransIsDepositReceived(AccountingTransStruct pTran, int pReconID, DateTime pReconDate, DateTime pPrevReconDate)
        {
            if (pTran.ReconID != pReconID)
            {
                return false;
            }

            if (IsFromDepositsLedger(pTran, pReconID))
            {
                return false;
            }

            if (pTran.ReservationID <= 0)
            {
                return false;
            }

            // An effective date on or before the recon date means the payment is not a deposit for
            // a future stay.
            if (pTran.EffectiveDate <= pReconDate)
            {
                return false;
            }

            if (pTran.CreatedDate <= pPrevReconDate)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True when a payment tied to a reservation was booked in an earlier recon but was moved
        /// to debtors in this recon. Its in-house day end must be unset (0) or this same recon. For
        /// example, ReconID 10 with DebtorsDayEnd 12 and InHouseDayEnd 0 is true for recon 12.
        /// </summary>
        public static bool IsFromDepositsLedger(AccountingTransStruct pTran, int pReconID)
        {
            if (pTran.PaymentTypeID <= 0)
            {
                return false;
            }
            if (pTran.ReservationID <= 0)
            {
                return false;
            }
            if (pTran.ReconID >= pReconID)
            {
                return false;
            }
            if (pTran.DebtorsDayEnd != pReconID)
            {
                return false;
            }
            if ((pTran.InHouseDayEnd != 0) && (pTran.InHouseDayEnd != pReconID))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True for a transaction from another recon whose effective date falls after the previous
        /// recon date and on or before this recon date. It must also have been captured on or
        /// before the previous recon date and not be a reversal. In other words, it is a deposit
        /// taken earlier whose stay date has now been reached.
        /// </summary>
        public static bool TransIsDepositApplied(AccountingTransStruct pTran, int pReconID, DateTime pReconDate, DateTime pPrevReconDate)
        {
            if (pTran.ReconID == pReconID)
            {
                return false;
            }

            if (pTran.EffectiveDate > pReconDate)
            {
                return false;
            }

            if (pTran.EffectiveDate <= pPrevReconDate)
            {
                return false;
            }

            if (pTran.CreatedDate > pPrevReconDate)
            {
                return false;
            }

            if (pTran.IsReversal)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the five summary rows, Opening Balance, Deposits Received, Deposits Applied,
        /// Movement and Closing Balance, from data the caller has already loaded. When the rows
        /// cannot be built, it returns an error message instead.
        /// </summary>
        public static DepositLedgerModel DepositLedgerPrintReport(AccountingReconStruct pReportData, int pReconID)
        {
            List<DepositLedgerRow> lRows = new List<DepositLedgerRow>();

            int minReconID = pReportData.MinReconID;

            DepositLedgerLabel lLabels = new DepositLedgerLabel();
            lLabels.Date = pReportData.ReconDate.ToShortDateString();
            lLabels.DpLabel = pReconID.ToString();

            try
            {
                // Rows are built only when pReconID is a real recon (not -1) at or after the first
                // recon that has an opening balance.
                if ((minReconID <= pReconID) && (pReconID != -1))
                {
                    DepositLedgerRow row1 = new DepositLedgerRow();
                    row1.OBHeader = "Opening Balance";
                    row1.Tag = new TagStruct()
                    {
                        Description = "Opening Balance"
                    };
                    row1.FontBold = true;

                    row1.Folio = string.Empty;
                    row1.EffectiveDate = string.Empty;
                    row1.CaptureDate = string.Empty;

                    // A positive opening shows in the CR column; zero or negative shows in DR.
                    if (pReportData.DepositLedgerOpening > 0)
                    {
                        row1.DR = string.Empty;
                        row1.CR = formatStringForDayEnd(pReportData.DepositLedgerOpening);
                    }
                    else
                    {
                        row1.DR = formatStringForDayEnd(pReportData.DepositLedgerOpening);
                    }

                    lRows.Add(row1);

                    DepositLedgerRow row2 = new DepositLedgerRow();
                    decimal dbReceived = 0;

                    decimal dbApplied = 0;

                    if ((pReportData.Transactions != null) && (pReportData.Transactions.Count > 0))
                    {
                        for (int i = 0; i < pReportData.Transactions.Count; i++)
                        {
                            // Only transactions with a payment type are totalled here. The
                            // Deposits Received row is always written in the DR column, whatever
                            // the sign of the total.
                            if ((pReportData.Transactions[i].PaymentTypeID > 0) && TransIsDepositReceived(pReportData.Transactions[i],
                                                   pReconID,
                                                   pReportData.ReconDate,
                                                   pReportData.PrevReconDate))
                            {
                                dbReceived = dbReceived + pReportData.Transactions[i].Amount;
                            }
                        }
                    }

                    row2.OBHeader = "Deposits Received";

                    row2.Tag = new TagStruct()
                    {
                        Description = "Deposits Received",
                        DepositsReceived = true,
                    };
                    row2.FontBold = false;

                    row2.Folio = string.Empty;
                    row2.EffectiveDate = string.Empty;
                    row2.CaptureDate = string.Empty;
                    row2.DR = formatStringForDayEnd(dbReceived);
                    lRows.Add(row2);

                    DepositLedgerRow row3 = new DepositLedgerRow();
                    if ((pReportData.Transactions != null) && (pReportData.Transactions.Count > 0))
                    {
                        for (int i = 0; i < pReportData.Transactions.Count; i++)
                        {
                            // Deposits applied are summed with the same payment-type filter and
                            // are always written in the CR column.
                            if ((pReportData.Transactions[i].PaymentTypeID > 0) && TransIsDepositApplied(pReportData.Transactions[i],
                                                   pReconID,
                                                   pReportData.ReconDate,
                                                   pReportData.PrevReconDate))
                            {
                                dbApplied = dbApplied + pReportData.Transactions[i].Amount;
                            }
                        }
                    }

                    row3.OBHeader = "Deposits Applied";

                    row3.Tag = new TagStruct()
                    {
                        Description = "Deposits Applied",
                        DepositsApplied = true,
                    };

                    row3.Folio = string.Empty;
                    row3.EffectiveDate = string.Empty;
                    row3.CaptureDate = string.Empty;
                    row3.FontBold = false;
                    row3.DR = string.Empty;
                    row3.CR = formatStringForDayEnd(dbApplied);

                    lRows.Add(row3);

                    DepositLedgerRow row4 = new DepositLedgerRow();
                    row4.OBHeader = "Movement";
                    row4.Tag = new TagStruct()
                    {
                        Description = "Movement"
                    };
                    row4.FontBold = true;
                    row4.Folio = string.Empty;
                    row4.CaptureDate = string.Empty;
                    row4.EffectiveDate = string.Empty;
                    // Movement is received plus applied, as the amounts are stored. For example,
                    // received 50 and applied 30 give 80 in CR. Unlike the opening row, a zero
                    // movement shows in CR.
                    if (dbReceived + dbApplied >= 0)
                    {
                        row4.DR = string.Empty;
                        row4.CR = formatStringForDayEnd(dbReceived + dbApplied);
                    }
                    else
                    {
                        row4.DR = formatStringForDayEnd(dbReceived + dbApplied);
                    }

                    lRows.Add(row4);

                    DepositLedgerRow row5 = new DepositLedgerRow();
                    row5.OBHeader = "Closing Balance";
                    row5.Tag = new TagStruct()
                    {
                        Description = "Closing Balance"
                    };
                    row5.FontBold = true;
                    row5.Folio = string.Empty;
                    row5.CaptureDate = string.Empty;
                    row5.EffectiveDate = string.Empty;
                    // Closing is opening plus movement. For example, opening 100, received 50 and
                    // applied 30 give 180 in CR, and a negative result goes to DR.
                    if (pReportData.DepositLedgerOpening + dbReceived + dbApplied >= 0)
                    {
                        row5.DR = string.Empty;
                        row5.CR = formatStringForDayEnd(pReportData.DepositLedgerOpening + dbReceived + dbApplied);
                    }
                    else
                    {
                        row5.DR = formatStringForDayEnd(pReportData.DepositLedgerOpening + dbReceived + dbApplied);
                    }

                    lRows.Add(row5);
                }
                else if (minReconID > 0)
                {
                    return new DepositLedgerModel() { Labels = lLabels, Rows = lRows, ErrorMessage = "No information for this day-end. opening balances start on day-end number" + minReconID };
                }
                else if (minReconID == -1)
                {
                    return new DepositLedgerModel() { Labels = lLabels, Rows = lRows, ErrorMessage = "No opening balance is set" };
                }

                // This is also reached with no rows and no message when neither branch matched,
                // for example pReconID -1 with MinReconID 0.
                return new DepositLedgerModel() { Labels = lLabels, Rows = lRows, ErrorMessage = string.Empty };
            }
            catch (Exception ex)
            {
                throw new Exception("Could not get data for the deposit ledgers", ex);
            }
        }

        /// <summary>
        /// Expands one summary row into its transactions, for example when a user opens Deposits
        /// Received or Deposits Applied. The report data is reloaded for pReconID rather than taken
        /// from the caller.
        /// </summary>
        public static List<DepositLedgerRow> DepositLedgerPrintReportSubItems(DepositLedgerRow pItem,
            int pReconID)
        {
            List<DepositLedgerRow> subitems = new List<DepositLedgerRow>();

            AccountingReconStruct reportData = GarletorMonthEnds.GetDepositLedgerReportData(pReconID);

            var tag = pItem.Tag;

            if ((reportData.Transactions != null) && (reportData.Transactions.Count > 0))
            {
                for (int i = 0; i < reportData.Transactions.Count; i++)
                {
                    // The tag flags pick the test: received rows use TransIsDepositReceived and
                    // applied rows use TransIsDepositApplied. A tag with neither flag, such as
                    // Movement, yields an empty list.
                    if (((tag.DepositsReceived &&
                        TransIsDepositReceived(reportData.Transactions[i],
                                               pReconID,
                                               reportData.ReconDate,
                                               reportData.PrevReconDate)) ||
                                               (tag.DepositsApplied && TransIsDepositApplied(reportData.Transactions[i],
                                               pReconID,
                                               reportData.ReconDate,
                                               reportData.PrevReconDate))))
                    {
                        DepositLedgerRow newitem = new DepositLedgerRow();
                        // The two leading spaces indent the line under its summary row.
                        newitem.Description = "  " + reportData.Transactions[i].Description;

                        newitem.Tag = new TagStruct()
                        {
                            Description = tag.Description + " - " + reportData.Transactions[i].TransactionID,
                            DepositsApplied = tag.DepositsApplied,
                            DepositsReceived = tag.DepositsReceived,
                            ReservationID = reportData.Transactions[i].ReservationID,
                            AccountID = reportData.Transactions[i].AccountID,
                        };

                        string folio = string.Empty;
                        // The folio is left blank when the transaction has no reservation.
                        if (reportData.Transactions[i].ReservationID > 0)
                        {
                            folio = reportData.Transactions[i].ReservationID.ToString();
                        }
                        newitem.Folio = folio;
                        newitem.CaptureDate = reportData.Transactions[i].CreatedDate.ToShortDateString();
                        newitem.EffectiveDate = reportData.Transactions[i].EffectiveDate.ToShortDateString();

                        // Matches the summary rows: applied amounts go in CR and received amounts
                        // in DR.
                        if (tag.DepositsApplied)
                        {
                            newitem.DR = string.Empty;
                            newitem.CR = formatStringForDayEnd(reportData.Transactions[i].Amount);
                        }
                        else
                        {
                            newitem.DR = formatStringForDayEnd(reportData.Transactions[i].Amount);
                        }
                        newitem.TransTypeID = tranType.payments;
                        subitems.Add(newitem);
                    }
                }
            }

            return subitems;
        }
    }
}
