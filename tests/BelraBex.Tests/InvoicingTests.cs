/*
 * Checks SdhReservation.InvoiceAllPOSHistory against a real test database. The constructor clears
 * the database and seeds two contacts; sale() inserts one transaction per call, and invoices()
 * reads each invoice back as its comment followed by the IDs of the transactions it links.
 * Together the tests show qualifying point-of-sale sales gathered into one "Cash Sale" invoice per
 * PESSID, or per guest when there is no PESSID.
 */
using System;
using System.Linq;
using Xunit;
using BelraBex;

namespace BelraBex.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection do not run in parallel, so no other test clears these
    /// tables during a run.
    /// </summary>
    [Collection("Database")]
    public class InvoicingTests
    {
        private readonly DatabaseFixture mDb;
        private readonly DateTime mToday = DateTime.Today;

        public InvoicingTests(DatabaseFixture pDb)
        {
            mDb = pDb;
            mDb.Clear();
            mDb.Insert("SdContacts", new { ContactID = 601, Firstname = "Ann", Lastname = "Lee" });
            mDb.Insert("SdContacts", new { ContactID = 602, Firstname = "Cy", Lastname = "Doe" });
        }

        private void sale(int pTransactionID, int? pPessID, int pContactID, decimal pAmount, int pDaysAgo = 0, bool pIsPOS = true, int? pCancelID = null)
        {
            // DateEffective is today at 09:00 moved back pDaysAgo whole days; pCancelID links a
            // cancelling transaction.
            mDb.Insert("SdTransactions", new { TransactionID = pTransactionID, PESSID = pPessID, ContactID = pContactID, Amount = pAmount, IsPOS = pIsPOS,
                DateEffective = mToday.AddDays(-pDaysAgo).AddHours(9), Cancel_TransactionID = pCancelID });
        }

        // "comments: transaction ids" of every invoice, in the order written.
        private string[] invoices()
        {
            // Each row string is split on '/', its first piece parsed as the invoice ID and its
            // second used as the comment.
            return mDb.Rows("SELECT InvoiceID, Comments FROM SdInvoices ORDER BY InvoiceID").Select(i => i.Split('/')[1] + ": " +
                string.Join(",", mDb.Rows("SELECT TransactionID FROM SxInvoiceTransaction WHERE InvoiceID=@ID ORDER BY TransactionID", new { ID = int.Parse(i.Split('/')[0]) }))).ToArray();
        }

        [Fact]
        public void InvoiceAllPOSHistoryInvoicesEachSaleOnce()
        {
            // The window is yesterday to today: 6001 and 6002 share PESSID 77 and make one
            // invoice, and 6003 makes another; 6005 has a cancel link, 6007 is not POS and 6008 is
            // three days old, so none of those is invoiced.
            sale(6001, 77, 601, 10m);
            sale(6002, 77, 601, 20m, 1);
            sale(6003, 78, 601, 5m);
            sale(6005, 79, 601, 9m, pCancelID: 6006);
            sale(6007, 80, 601, 9m, pIsPOS: false);
            sale(6008, 81, 601, 9m, 3);

            Assert.True(SdhReservation.InvoiceAllPOSHistory(mToday.AddDays(-1), mToday, 1));
            // The second run adds nothing, so a sale that already has an invoice is skipped.
            SdhReservation.InvoiceAllPOSHistory(mToday.AddDays(-1), mToday, 1);

            Assert.Equal(new[] { "Cash Sale - 77: 6001,6002", "Cash Sale - 78: 6003" }, invoices());
            // Invoice 2, for PESSID 78, takes the date of its sale, today at 09:00.
            Assert.Equal(mToday.AddHours(9), mDb.Scalar("SELECT InvoiceDate FROM SdInvoices WHERE InvoiceID=2"));
        }

        [Fact]
        public void InvoiceAllPOSHistoryNamesSalesWithoutPessByTheGuest()
        {
            sale(6101, null, 601, 10m);
            sale(6102, null, 601, 12m);
            sale(6103, null, 602, 3m);

            SdhReservation.InvoiceAllPOSHistory(mToday, mToday, 1);

            Assert.Equal(new[] { "Cash Sale - Ann Lee: 6101,6102", "Cash Sale - Cy Doe: 6103" }, invoices());
        }
    }
}
