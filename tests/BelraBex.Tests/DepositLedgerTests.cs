/*
 * Checks the day-end formatting and deposit-ledger rules of DayEndAnalysisClass on transactions
 * built in memory. received() and applied() each build a transaction that passes its rule, and
 * with() changes one field of a copy, so each false case differs from the passing case by a single
 * value. Every predicate call passes recon 10 with mRecon and mPrev as its current and previous
 * dates. The last two tests feed those transactions to DepositLedgerPrintReport and check the rows
 * it totals and the messages it gives when no opening balance applies.
 */
using System;
using System.Collections.Generic;
using Xunit;
using BelraBex;
using Structs;

namespace BelraBex.Tests
{
    /// <summary>
    /// The day-end's formatting and deposit-ledger rules, with no database.
    /// </summary>
    public class DepositLedgerTests
    {
        /// <summary>
        /// The previous and current day-end dates, one day apart; the predicates compare
        /// CreatedDate and EffectiveDate against these exact values.
        /// </summary>
        private static readonly DateTime mPrev = new DateTime(2026, 3, 9);
        private static readonly DateTime mRecon = new DateTime(2026, 3, 10);

        // A deposit taken in recon 10 for a stay after it.
        private static AccountingTransStruct received()
        {
            // Passes TransIsDepositReceived: created on the recon date in recon 10, linked to
            // reservation 5, and effective two days later, so the stay is still ahead.
            return new AccountingTransStruct { TransactionID = 1, ReconID = 10, ReservationID = 5, PaymentTypeID = 1, Amount = 200m,
                CreatedDate = mRecon, EffectiveDate = mRecon.AddDays(2), Description = "Deposit" };
        }

        // A deposit taken earlier that falls due in recon 10.
        private static AccountingTransStruct applied()
        {
            // Passes TransIsDepositApplied: taken in recon 8, five days before the recon, falling
            // due on the recon date, and marked settled by DebtorsDayEnd 10; its negative amount
            // is the one the ledger reports as applied.
            return new AccountingTransStruct { TransactionID = 2, ReconID = 8, ReservationID = 6, PaymentTypeID = 1, Amount = -300m,
                CreatedDate = mRecon.AddDays(-5), EffectiveDate = mRecon, DebtorsDayEnd = 10, Description = "Applied" };
        }

        /// <summary>
        /// The change is made through a one-element array by index, so it lands on the element that
        /// is returned whether or not the type copies on assignment; each factory call builds a new
        /// value, so changes never carry over between assertions.
        /// </summary>
        private static AccountingTransStruct with(AccountingTransStruct pTran, Action<AccountingTransStruct[]> pChange)
        {
            var lBox = new[] { pTran };
            pChange(lBox);
            return lBox[0];
        }

        [Fact]
        public void FormatStringForDayEndGroupsAndRoundsInEnUs()
        {
            // The expected strings use comma grouping and two decimals, and -0.005 comes out as
            // -0.01, so a half rounds away from zero, not to even.
            Assert.Equal("1,234.50", DayEndAnalysisClass.formatStringForDayEnd(1234.5m));
            Assert.Equal("-0.01", DayEndAnalysisClass.formatStringForDayEnd(-0.005m));
        }

        [Fact]
        public void TransIsDepositReceivedBoundaries()
        {
            Assert.True(DayEndAnalysisClass.TransIsDepositReceived(received(), 10, mRecon, mPrev));
            // Each false case breaks one rule of the passing deposit: an earlier recon,
            // reservation 0, an effective date on the recon date rather than after it, or a
            // creation date on the previous recon date.
            Assert.False(DayEndAnalysisClass.TransIsDepositReceived(with(received(), t => t[0].ReconID = 9), 10, mRecon, mPrev));
            Assert.False(DayEndAnalysisClass.TransIsDepositReceived(with(received(), t => t[0].ReservationID = 0), 10, mRecon, mPrev));
            Assert.False(DayEndAnalysisClass.TransIsDepositReceived(with(received(), t => t[0].EffectiveDate = mRecon), 10, mRecon, mPrev));
            Assert.False(DayEndAnalysisClass.TransIsDepositReceived(with(received(), t => t[0].CreatedDate = mPrev), 10, mRecon, mPrev));
        }

        [Fact]
        public void IsFromDepositsLedgerBoundaries()
        {
            // Base case: taken in recon 8 and settled by DebtorsDayEnd 10. It fails if the recon
            // is the current one, the debtors day-end differs, or the payment type or reservation
            // is 0; InHouseDayEnd left unset or set to 10 passes, 9 fails.
            AccountingTransStruct lTran = with(received(), t => { t[0].ReconID = 8; t[0].DebtorsDayEnd = 10; });
            Assert.True(DayEndAnalysisClass.IsFromDepositsLedger(lTran, 10));
            Assert.True(DayEndAnalysisClass.IsFromDepositsLedger(with(lTran, t => t[0].InHouseDayEnd = 10), 10));
            Assert.False(DayEndAnalysisClass.IsFromDepositsLedger(with(lTran, t => t[0].InHouseDayEnd = 9), 10));
            Assert.False(DayEndAnalysisClass.IsFromDepositsLedger(with(lTran, t => t[0].ReconID = 10), 10));
            Assert.False(DayEndAnalysisClass.IsFromDepositsLedger(with(lTran, t => t[0].DebtorsDayEnd = 9), 10));
            Assert.False(DayEndAnalysisClass.IsFromDepositsLedger(with(lTran, t => t[0].PaymentTypeID = 0), 10));
            Assert.False(DayEndAnalysisClass.IsFromDepositsLedger(with(lTran, t => t[0].ReservationID = 0), 10));
        }

        [Fact]
        public void TransIsDepositAppliedBoundaries()
        {
            Assert.True(DayEndAnalysisClass.TransIsDepositApplied(applied(), 10, mRecon, mPrev));
            // Creation on mPrev still counts but one hour later does not, so the cut-off is
            // exactly the previous recon date; the effective date must equal mRecon, with a day
            // later or mPrev both failing; reversals and transactions from recon 10 itself are
            // excluded.
            Assert.True(DayEndAnalysisClass.TransIsDepositApplied(with(applied(), t => t[0].CreatedDate = mPrev), 10, mRecon, mPrev));
            Assert.False(DayEndAnalysisClass.TransIsDepositApplied(with(applied(), t => t[0].ReconID = 10), 10, mRecon, mPrev));
            Assert.False(DayEndAnalysisClass.TransIsDepositApplied(with(applied(), t => t[0].EffectiveDate = mRecon.AddDays(1)), 10, mRecon, mPrev));
            Assert.False(DayEndAnalysisClass.TransIsDepositApplied(with(applied(), t => t[0].EffectiveDate = mPrev), 10, mRecon, mPrev));
            Assert.False(DayEndAnalysisClass.TransIsDepositApplied(with(applied(), t => t[0].CreatedDate = mPrev.AddHours(1)), 10, mRecon, mPrev));
            Assert.False(DayEndAnalysisClass.TransIsDepositApplied(with(applied(), t => t[0].IsReversal = true), 10, mRecon, mPrev));
        }

        [Fact]
        public void DepositLedgerPrintReportTotalsRows()
        {
            // Worked totals: opening 500, received 200 (the third transaction drops out because
            // its PaymentTypeID is 0), applied -300, movement 200 + (-300) = -100, closing 500 +
            // (-100) = 400; MinReconID 1 puts the start of opening balances before recon 10.
            var lData = new AccountingReconStruct { MinReconID = 1, DepositLedgerOpening = 500m, ReconDate = mRecon, PrevReconDate = mPrev,
                Transactions = new List<AccountingTransStruct> { received(), applied(), with(received(), t => t[0].PaymentTypeID = 0) } };

            var lReport = DayEndAnalysisClass.DepositLedgerPrintReport(lData, 10);

            Assert.Equal(string.Empty, lReport.ErrorMessage);
            Assert.Equal("10", lReport.Labels.DpLabel);
            Assert.Equal(new[] { "Opening Balance", "Deposits Received", "Deposits Applied", "Movement", "Closing Balance" }, lReport.Rows.ConvertAll(r => r.OBHeader));
            // Opening and closing balances go in CR, received and movement in DR, and applied in
            // CR with its sign kept.
            Assert.Equal("500.00", lReport.Rows[0].CR);
            Assert.Equal("200.00", lReport.Rows[1].DR);
            Assert.True(lReport.Rows[1].Tag.DepositsReceived);
            Assert.Equal("-300.00", lReport.Rows[2].CR);
            Assert.True(lReport.Rows[2].Tag.DepositsApplied);
            Assert.Equal("-100.00", lReport.Rows[3].DR);
            Assert.Equal("400.00", lReport.Rows[4].CR);
        }

        [Fact]
        public void DepositLedgerPrintReportWithoutOpeningBalances()
        {
            // Opening balances here start at day-end 12, after the requested 10, so the report has
            // no rows and its message names day-end 12, with no space before the number.
            var lData = new AccountingReconStruct { MinReconID = 12, ReconDate = mRecon };
            var lLater = DayEndAnalysisClass.DepositLedgerPrintReport(lData, 10);
            Assert.Empty(lLater.Rows);
            Assert.Equal("No information for this day-end. opening balances start on day-end number12", lLater.ErrorMessage);

            // No recon (-1) and no opening balances anywhere.
            lData.MinReconID = -1;
            // With both the recon and MinReconID at -1, a different message is given.
            Assert.Equal("No opening balance is set", DayEndAnalysisClass.DepositLedgerPrintReport(lData, -1).ErrorMessage);
        }
    }
}
