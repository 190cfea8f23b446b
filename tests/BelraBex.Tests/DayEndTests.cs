/*
 * Checks the day-end screens and reports against seeded SdSalesRecon rows. These cover paging the
 * day-end list, ledger opening balances, posting room charges that have not been posted yet, and
 * the deposit ledger summary with its detail lines. The constructor only clears the database, so
 * each test seeds its own rows. The recon helper gives day-end n an opening balance of 1000 + n,
 * and can then set extra balance columns.
 */
using System;
using System.Globalization;
using System.Linq;
using Xunit;
using BelraBex;
using GarletorTCP;

namespace BelraBex.Tests
{
    [Collection("Database")]
    public class DayEndTests
    {
        private readonly DatabaseFixture mDb;
        private readonly DateTime mToday = DateTime.Today;

        public DayEndTests(DatabaseFixture pDb)
        {
            mDb = pDb;
            mDb.Clear();
        }

        private void recon(int pReconID, DateTime pDate, object pBalances = null)
        {
            mDb.Insert("SdSalesRecon", new { SalesReconID = pReconID, SalesReconDate = pDate, OpeningBalance = 1000m + pReconID, CreatedUserID = 401, CreatedDate = pDate });
            if (pBalances != null)
            {
                // Each property name of the anonymous object becomes a column name in the UPDATE,
                // so the names must match SdSalesRecon columns exactly.
                foreach (var lProp in pBalances.GetType().GetProperties())
                    mDb.Exec("UPDATE SdSalesRecon SET " + lProp.Name + "=@Value WHERE SalesReconID=@ReconID", new { Value = lProp.GetValue(pBalances), ReconID = pReconID });
            }
        }

        [Fact]
        public void LoadDayEndsPagesNewestFirstWithTheStockMark()
        {
            mDb.Insert("SdUsers", new { UserID = 401, Username = "Sam", Lastname = "Desk" });
            // Day-ends 1 to 31 are dated 39 days ago through 9 days ago, so day-end 31 is the
            // newest.
            for (int i = 1; i <= 31; i++)
                recon(i, mToday.AddDays(i - 40));
            // A closing-stock row for day-end 31 is what makes its StockClosed show the passed
            // text "Closed". The others show "".
            mDb.Insert("SdClosingStock", new { DayEndID = 31 });

            // Rows come newest first, and the first argument is the 1-based position of the first
            // row, in pages of 30. Position 1 gives IDs 31 to 2, position 31 gives ID 1, and −1
            // gives all 31. Day-end 31's opening balance of 1031 is formatted as "1,031.00".
            var lPage = DayEndAnalysisClass.loadDayEnds(1, "Closed");
            Assert.Equal(30, lPage.Count);
            Assert.Equal(new[] { "31", "Closed", "Sam Desk", "1,031.00" }, new[] { lPage[0].ID, lPage[0].StockClosed, lPage[0].CreatedUser, lPage[0].OpeningBalance });
            Assert.Equal(new[] { "30", "" }, new[] { lPage[1].ID, lPage[1].StockClosed });
            Assert.Equal("2", lPage[29].ID);
            Assert.Equal("1", DayEndAnalysisClass.loadDayEnds(31, "Closed").Single().ID);
            Assert.Equal(31, DayEndAnalysisClass.loadDayEnds(-1, "Closed").Count);
            Assert.Equal(mToday.AddDays(-9), DayEndAnalysisClass.getLastDayEndDate());
        }

        [Fact]
        public void GetAccountingLedgerBalancesOpensOnThePreviousClosing()
        {
            recon(1, mToday.AddDays(-2), new { DepositLedger_Closing = 100m, InHouseLedger_Closing = 50m });
            recon(2, mToday.AddDays(-1), new { DebtorLedger_Opening = 10m, DebtorLedger_Closing = 20m });

            // The deposit and in-house openings are taken from day-end 1's closings, while the
            // debtor opening and closing come from day-end 2 itself. The opening balance is 1000 +
            // 2.
            var lBalances = DayEndAnalysisClass.GetAccountingLedgerBalances(2);

            Assert.Equal(new[] { 100m, 50m, 10m, 20m, 1002m }, new[] { lBalances.DepositLedgerOpening, lBalances.InHouseLedgerOpening,
                lBalances.DebtorLedgerOpening, lBalances.DebtorLedgerClosing, lBalances.OpeningBalance });
            Assert.StartsWith("Could not", mDb.WithoutDatabase(() => DayEndAnalysisClass.GetAccountingLedgerBalances(2))?.Message);
        }

        [Fact]
        public void DayEndGenTransButtonPostsTheMissingRoomCharges()
        {
            mDb.Insert("GarletorProductTypes", new { ProductTypeID = 1, ProductTypeType = 0 });
            mDb.Insert("GarletorProducts", new { ProductID = 450, Name = "Room", ProductTypeID = 1, IsActive = true });
            mDb.Insert("GarletorRates", new { RateNameID = 5, ProductID = 450, Price = 100m });
            mDb.Insert("GarletorRates", new { RateNameID = 6, ProductID = 450, Price = 80m });
            mDb.Insert("GarletorProductTypes", new { ProductTypeID = 2, ProductTypeType = 2 });
            mDb.Insert("GarletorProducts", new { ProductID = 451, Name = "Hall", ProductTypeID = 2, IsActive = true });
            mDb.Insert("GarletorRates", new { RateNameID = 6, ProductID = 451, Price = 500m });
            GarletorCache.ActiveVenue.DefaultReservationRateNameID = 6;
            // Three nights from yesterday: tomorrow's night is not charged yet.
            mDb.Insert("SdReservations", new { ReservationID = 4001, ProductID = 450, RateNameID = 5, Agent_AccountID = 460, IsActive = true, ReservationStatusID = 2,
                DateArrival = mToday.AddDays(-1), DateDepart = mToday.AddDays(2) });
            mDb.Insert("SdReservations", new { ReservationID = 4100, Group_ReservationID = 4100, ProductID = 450, RateNameID = 5, Agent_AccountID = 461, IsActive = true,
                DateArrival = mToday, DateDepart = mToday.AddDays(1) });
            mDb.Insert("SdReservations", new { ReservationID = 4101, Group_ReservationID = 4100, ProductID = 450, ChargeMaster = true, IsActive = true,
                DateArrival = mToday, DateDepart = mToday.AddDays(1) });
            mDb.Insert("SdReservations", new { ReservationID = 4200, ProductID = 450, RateNameID = 5, IsActive = true, ReservationStatusID = 3,
                DateArrival = mToday.AddDays(-1), DateDepart = mToday.AddDays(1) });
            // A hall is not a room type, so the given SQL selects it again at every day-end.
            mDb.Insert("SdReservations", new { ReservationID = 4300, ProductID = 451, IsConfRoom = true, IsActive = true, ReservationStatusID = 2,
                DateArrival = mToday.AddDays(-1), DateDepart = mToday.AddDays(1) });

            // The first run reports success. The second run must not repost the room nights, but
            // it charges the hall again. Expected rows are written as
            // from/reservation/account/amount. Reservation 4001 is charged rate 5 (100) for
            // yesterday and today. In group 4100, the master is charged 100, and 4101, which has
            // no rate, is charged default rate 6 (80) to the master and account 461. Reservation
            // 4200 (status 3) gets nothing.
            Assert.True(DayEndAnalysisClass.DayEndGenTransButton(1));
            DayEndAnalysisClass.DayEndGenTransButton(1);

            Assert.Equal(new[] { "4001/4001/460/100.00", "4001/4001/460/100.00", "4100/4100/461/100.00", "4101/4100/461/80.00",
                "4300/4300//500.00", "4300/4300//500.00" }, mDb.Rows(
                "SELECT TransferedFrom_ReservationID, ReservationID, AccountID, Amount FROM SdTransactions ORDER BY TransferedFrom_ReservationID, DateEffective"));
            Assert.Equal(new[] { mToday.AddDays(-1), mToday }, mDb.Rows("SELECT DateEffective FROM SdTransactions WHERE ReservationID=@ResID ORDER BY DateEffective",
                new { ResID = 4001 }).Select(d => DateTime.Parse(d, CultureInfo.InvariantCulture)));
        }

        [Fact]
        public void DepositLedgerSummaryAndDetail()
        {
            recon(10, mToday.AddDays(-1), new { DepositLedger_Opening = 0m, DepositLedger_Closing = 500m });
            recon(11, mToday);
            // The deposit is received today under day-end 11 but takes effect in five days, so it
            // shows as a DR of 200.
            mDb.Insert("SdTransactions", new { TransactionID = 5001, SalesReconID = 11, ReservationID = 4001, PaymentTypeID = 1, Amount = 200m,
                DateCreated = mToday, DateEffective = mToday.AddDays(5), Description = "Deposit" });
            mDb.Insert("SdTransactions", new { TransactionID = 5002, SalesReconID = 9, ReservationID = 4002, PaymentTypeID = 1, Amount = -300m,
                DateCreated = mToday.AddDays(-5), DateEffective = mToday, Description = "Applied" });
            // This deposit carries a Cancel_TransactionID, and the expected closing of 400 = 500 +
            // 200 − 300 leaves its 70 out.
            mDb.Insert("SdTransactions", new { TransactionID = 5003, SalesReconID = 11, ReservationID = 4003, PaymentTypeID = 1, Amount = 70m,
                DateCreated = mToday, DateEffective = mToday.AddDays(5), Cancel_TransactionID = 5004 });

            var lData = GarletorMonthEnds.GetDepositLedgerReportData(11);
            // The opening of 500 comes from day-end 10's closing. Day-end 10 is also the first
            // day-end whose deposit opening is set.
            Assert.Equal(new object[] { 10, mToday, mToday.AddDays(-1), 500m }, new object[] { lData.MinReconID, lData.ReconDate, lData.PrevReconDate, lData.DepositLedgerOpening });

            var lReport = DayEndAnalysisClass.DepositLedgerPrintReport(lData, 11);
            // Of the five summary rows, CR is set only on the opening, the applied deposits and
            // the closing.
            Assert.Equal(new[] { "500.00", null, "-300.00", null, "400.00" }, lReport.Rows.Select(r => r.CR));
            Assert.Equal("200.00", lReport.Rows[1].DR);

            var lReceived = DayEndAnalysisClass.DepositLedgerPrintReportSubItems(lReport.Rows[1], 11).Single();
            // The expected detail text starts with two spaces of indent.
            Assert.Equal(new[] { "4001", "  Deposit", "200.00" }, new[] { lReceived.Folio, lReceived.Description, lReceived.DR });
            var lApplied = DayEndAnalysisClass.DepositLedgerPrintReportSubItems(lReport.Rows[2], 11).Single();
            Assert.Equal(new[] { "4002", "-300.00", "Deposits Applied - 5002" }, new[] { lApplied.Folio, lApplied.CR, lApplied.Tag.Description });

            // No day-end chosen (-1): no row, so nothing is read, but the first day-end with openings is still found.
            var lNone = GarletorMonthEnds.GetDepositLedgerReportData(-1);
            Assert.Equal(new object[] { 10, DateTime.MinValue, DateTime.MinValue, 0 }, new object[] { lNone.MinReconID, lNone.ReconDate, lNone.PrevReconDate, lNone.Transactions.Count });
            var lNoneReport = DayEndAnalysisClass.DepositLedgerPrintReport(lNone, -1);
            Assert.Empty(lNoneReport.Rows);
            // The expected text is compared exactly, including the missing space before the
            // number.
            Assert.Equal("No information for this day-end. opening balances start on day-end number10", lNoneReport.ErrorMessage);
            // With every deposit opening cleared, no starting day-end is found, and a different
            // message is expected.
            mDb.Exec("UPDATE SdSalesRecon SET DepositLedger_Opening=NULL");
            Assert.Equal("No opening balance is set", DayEndAnalysisClass.DepositLedgerPrintReport(GarletorMonthEnds.GetDepositLedgerReportData(-1), -1).ErrorMessage);
        }
    }
}
