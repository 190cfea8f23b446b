/*
 * Checks two things. The first is the check-out warning, which names who still owes money or has
 * uninvoiced transactions, and how the venue flags and group scope change it. The second is the
 * debtors figures, counted per agent account and listed per account and guest. The constructor
 * clears the database and seeds two contacts, two accounts and one product. Small helpers add a
 * reservation, a charge or payment, or an invoice, and read back the message text. The venue flags
 * are set on the cached active venue, which the constructor does not reset.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Xunit;
using BelraBex;

namespace BelraBex.Tests
{
    [Collection("Database")]
    public class CheckOutAndDebtorsTests
    {
        /// <summary>
        /// The expected messages are assembled from these fixed pieces plus one "Name\n" line per
        /// debtor. When both conditions apply, an extra "\n" comes before the question.
        /// </summary>
        private const string mOutstandingNotInvoiced = "The following accounts have an amount outstanding and there are transactions that are not on an invoice for:\n";
        private const string mOutstanding = "The following accounts have an amount outstanding for:\n";
        private const string mNotInvoiced = "The following accounts have transactions that are not on an invoice for:\n";
        private const string mQuestion = "\nChange Status to Active Out ?";
        private readonly DatabaseFixture mDb;
        private readonly DateTime mPast = DateTime.Today.AddDays(-3);

        public CheckOutAndDebtorsTests(DatabaseFixture pDb)
        {
            mDb = pDb;
            mDb.Clear();
            mDb.Insert("SdContacts", new { ContactID = 301, Firstname = "Ann", Lastname = "Lee" });
            mDb.Insert("SdContacts", new { ContactID = 302, Firstname = "Cy", Lastname = "Doe" });
            mDb.Insert("SdAccounts", new { AccountID = 360, Name = "Agency" });
            mDb.Insert("SdAccounts", new { AccountID = 361, Name = "Acme" });
            mDb.Insert("GarletorProducts", new { ProductID = 350, Name = "Room", IsActive = true });
        }

        /// <summary>
        /// An agent, when given, is set as both Agent_AccountID and Other_AccountID. A reservation
        /// contact with an account is also added.
        /// </summary>
        private void reservation(int pResID, int pContactID, int pGroupID = 0, int pAgentID = 0, int pStatusID = 2, bool pIsActive = true)
        {
            mDb.Insert("SdReservations", new { ReservationID = pResID, ContactID = pContactID, Group_ReservationID = pGroupID > 0 ? (object)pGroupID : null,
                Agent_AccountID = pAgentID > 0 ? (object)pAgentID : null, Other_AccountID = pAgentID > 0 ? (object)pAgentID : null, ReservationStatusID = pStatusID, IsActive = pIsActive });
            mDb.Insert("SxReservationContacts", new { ReservationID = pResID, ContactID = pContactID, HaveAccount = true });
        }

        /// <summary>
        /// This counter restarts at 3000 for each test instance, so the first transaction gets ID
        /// 3001.
        /// </summary>
        private int mNextTransID = 3000;
        /// <summary>
        /// A positive account ID books the line to that account; otherwise it goes to the contact.
        /// Payments have PaymentTypeID 1 and no product, charges use product 350, and both are
        /// dated three days back.
        /// </summary>
        private int transaction(int pResID, int pContactID, int pAccountID, decimal pAmount, bool pIsPayment = false)
        {
            mDb.Insert("SdTransactions", new { TransactionID = ++mNextTransID, ReservationID = pResID, ContactID = pAccountID > 0 ? null : (object)pContactID,
                AccountID = pAccountID > 0 ? (object)pAccountID : null, Amount = pAmount, PaymentTypeID = pIsPayment ? (object)1 : null,
                ProductID = pIsPayment ? null : (object)350, DateEffective = mPast, DateCreated = mPast });
            return mNextTransID;
        }

        private static void invoice(params int[] pTransactionIDs)
        {
            var lInvoice = new SdhInvoice();
            foreach (int lID in pTransactionIDs)
                lInvoice.AddTransaction(lID);
            // The invoice number returned through the out parameter is not used.
            lInvoice.SaveInvoice(1, DateTime.Today, out string lNo);
        }

        private static string message(int pResID, bool pEntireGroup = false)
        {
            // The third argument is always false here, and only the message text is compared.
            return AllowCheckOut.GetAllowCheckOutMsg(pResID, pEntireGroup, false).MessageText;
        }

        [Fact]
        public void GetAllowCheckOutMsgNamesWhoOwesUntilSettled()
        {
            reservation(3001, 301, pAgentID: 360);
            int lGuestCharge = transaction(3001, 301, 0, 100m);
            int lAgentCharge = transaction(3001, 0, 360, 200m);

            // The agent is both booked-by and payment-responsible, and is named once.
            Assert.Equal(mOutstandingNotInvoiced + "Ann Lee\nAgency\n\n" + mQuestion, message(3001));

            invoice(lGuestCharge, transaction(3001, 301, 0, -100m, true));
            invoice(lAgentCharge, transaction(3001, 0, 360, -200m, true));
            Assert.Equal("", message(3001));
            // The same call, made through the fixture's WithoutDatabase, is expected to give a
            // message beginning "Could not".
            Assert.StartsWith("Could not", mDb.WithoutDatabase(() => message(3001))?.Message);
        }

        [Fact]
        public void GetAllowCheckOutMsgFollowsTheVenueRules()
        {
            reservation(3002, 301);
            invoice(transaction(3002, 301, 0, 100m));
            // The charge is invoiced but unpaid, so only the outstanding part is reported.
            Assert.Equal(mOutstanding + "Ann Lee\n" + mQuestion, message(3002));
            GarletorCache.ActiveVenue.AllowCheckOutWithBalance = true;
            Assert.Equal("", message(3002));

            int lPayment = transaction(3002, 301, 0, -100m, true);
            // The payment brings the balance to 0, but it is not on an invoice, so only the
            // uninvoiced part is reported.
            Assert.Equal(mNotInvoiced + "Ann Lee\n" + mQuestion, message(3002));
            // Under invoice control only charges need an invoice.
            GarletorCache.ActiveVenue.ManageByInvoiceControl = true;
            Assert.Equal("", message(3002));
            GarletorCache.ActiveVenue.ManageByInvoiceControl = false;
            GarletorCache.ActiveVenue.AllowCheckOutWithoutInvoice = true;
            Assert.Equal("", message(3002));
        }

        [Fact]
        public void GetAllowCheckOutMsgForTheGroupOrOneReservation()
        {
            reservation(3100, 301, pGroupID: 3100);
            reservation(3101, 302, pGroupID: 3100);
            transaction(3100, 301, 0, 10m);
            transaction(3101, 302, 0, 20m);

            // With the entire group selected, both members' debts are listed in order. For
            // reservation 3100 alone, only Ann Lee is listed.
            Assert.Equal(mOutstandingNotInvoiced + "Ann Lee\nCy Doe\n\n" + mQuestion, message(3100, true));
            Assert.Equal(mOutstandingNotInvoiced + "Ann Lee\n\n" + mQuestion, message(3100));
        }

        [Fact]
        public void SdhDebtorsCountsTheAgentsBookingsByState()
        {
            reservation(3201, 301, pAgentID: 360);
            reservation(3202, 302, pAgentID: 360);
            reservation(3203, 302, pAgentID: 360, pStatusID: 1);
            reservation(3204, 302, pAgentID: 360, pIsActive: false);
            transaction(3201, 0, 360, 100m);
            transaction(3202, 0, 360, 50m);
            transaction(3202, 302, 0, 30m);
            transaction(3203, 0, 360, 20m);
            transaction(3204, 0, 360, 999m);

            var lDebtors = new SdhDebtors(360);

            // The expected figures trace as follows. Reservations 3201 and 3202 (status 2) count
            // as in-house with 100 + 50 = 150, and the 30 charged to contact 302 is not included.
            // Reservation 3203 (status 1) counts as confirmed with 20. Reservation 3204 is
            // inactive, so its 999 counts nowhere.
            Assert.Equal(new object[] { 2, 150m }, new object[] { lDebtors.InhouseRes.mCount, lDebtors.InhouseRes.mAmount });
            Assert.Equal(new object[] { 1, 20m }, new object[] { lDebtors.ConfirmedRes.mCount, lDebtors.ConfirmedRes.mAmount });
            Assert.Equal(new object[] { 0, 0m }, new object[] { lDebtors.ProvisionalRes.mCount, lDebtors.ActiveoutRes.mAmount });
        }

        [Fact]
        public void GetReportDataListsAccountThenGuestDebtors()
        {
            reservation(3301, 302);
            transaction(0, 0, 361, 500m);
            transaction(0, 0, 361, -200m, true);
            transaction(0, 0, 360, 100m);
            transaction(0, 0, 360, -100m, true);
            transaction(3301, 302, 0, 80m);
            mDb.Insert("SdTransactions", new { TransactionID = 3399, ReservationID = 3301, ContactID = 302, ProductID = 350, Amount = 15m, DateEffective = DateTime.Today.AddDays(5) });

            var lReport = SdhDebtors.DebtorsBasedOnTransactions.GetReportData(DateTime.Today);

            // Agency is settled (100 − 100), so it is left out. Acme owes 500 − 200. Cy Doe's 15
            // is dated after the report date, so only 80 counts. Account rows come before guest
            // rows, and −1 marks an ID that does not apply.
            Assert.Equal(new[] { "Acme", "Cy Doe" }, lReport.Select(r => r.Name));
            Assert.Equal(new object[] { 361, -1, 500m, -200m }, new object[] { lReport[0].AccountID, lReport[0].ReservationID, lReport[0].Charges, lReport[0].Payments });
            Assert.Equal(new object[] { -1, 3301, 302, 80m }, new object[] { lReport[1].AccountID, lReport[1].ReservationID, lReport[1].ContactID, lReport[1].Charges });
        }

        [Fact]
        public void GetReportDataKeepsGuestDebtorsWhenNoAccountOwes()
        {
            reservation(3302, 301);
            transaction(3302, 301, 0, 45m);

            // With no account owing, the single row is the guest's.
            var lRow = SdhDebtors.DebtorsBasedOnTransactions.GetReportData(DateTime.Today).Single();

            Assert.Equal(new object[] { "Ann Lee", 3302, 45m }, new object[] { lRow.Name, lRow.ReservationID, lRow.Charges });
        }
    }
}
