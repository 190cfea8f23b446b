/*
 * Runs the library end to end against one database. The first argument, if given, becomes the
 * connection string, and the active venue is set. seed then inserts a product type, two rooms, a
 * guest, an account, one booking with its guest link, and one charge. Four jobs then read these
 * rows back and print them: free or booked rooms for tomorrow, tomorrow's arrivals, the check-out
 * message of reservation 41 and today's debtors. The seed rows refer to each other by fixed ids:
 * product 11, contact 21, account 31, reservation 41. Those ids must stay in step across the
 * inserts and the calls below.
 */
using System;
using System.Data.SqlClient;
using BelraBex;
using SBase;

namespace BelraBex.Example
{
    /// <summary>
    /// Points the library at the database, seeds a room, a guest and a booking, and prints what a
    /// few jobs make of them.
    /// </summary>
    public static class Program
    {
        private static void seed(string pSQL, params object[] pValues)
        {
            using (SqlConnection lConn = Utils.newConnection())
            using (SqlCommand lComm = new SqlCommand(pSQL, lConn))
            {
                for (int i = 0; i < pValues.Length; i++)
                    lComm.Parameters.AddWithValue("@p" + i, pValues[i]);
                // The connection is opened only after every parameter is bound, and both using
                // blocks close it even when the insert throws.
                lConn.Open();
                lComm.ExecuteNonQuery();
            }
        }

        public static void Main(string[] args)
        {
            // Set before any step below reaches the database, so the first argument overrides the
            // default for seed and for every library call.
            Utils.ConnectionString = args.Length > 0 ? args[0] : "Data Source=127.0.0.1,1433;Initial Catalog=belrabex;User ID=sa;Password=standin;";
            // Venue 1 is the venue both seeded rooms are given. Arrival is set to 14:00 and
            // departure to 10:00.
            GarletorCache.ActiveVenue = new GarletorVenueInfo() { VenueID = 1, TimeArrive = TimeSpan.FromHours(14), TimeDepart = TimeSpan.FromHours(10) };
            // Midnight tomorrow. The booking below arrives on this date and departs two days
            // later, so the one-night room query and the tomorrow-to-tomorrow arrivals query both
            // fall inside its stay.
            DateTime lTomorrow = DateTime.Today.AddDays(1);

            seed("INSERT INTO GarletorProductTypes (ProductTypeID, ProductTypeType) VALUES (@p0, @p1)", 1, 0);
            seed("INSERT INTO GarletorProducts (ProductID, VenueID, Name, Description, ProductTypeID, IsActive) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", 11, 1, "Room 11", "Sea view", 1, true);
            seed("INSERT INTO GarletorProducts (ProductID, VenueID, Name, Description, ProductTypeID, IsActive) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", 12, 1, "Room 12", "Garden", 1, true);
            seed("INSERT INTO SdContacts (ContactID, Firstname, Lastname, EmailAddress) VALUES (@p0, @p1, @p2, @p3)", 21, "Ann", "Lee", "ann@example.org");
            seed("INSERT INTO SdAccounts (AccountID, Name) VALUES (@p0, @p1)", 31, "Sunny Tours");
            // Reservation 41 puts contact 21 in room 11, with account 31 as both its other account
            // and its agent account.
            seed("INSERT INTO SdReservations (ReservationID, ContactID, Other_AccountID, Agent_AccountID, ProductID, ReservationStatusID, IsActive, DateArrival, DateDepart) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)", 41, 21, 31, 31, 11, 1, true, lTomorrow, lTomorrow.AddDays(2));
            // This link row is what SdhReservation.loadContacts joins on to list a reservation's
            // guests, so without it reservation 41 would have no guests.
            seed("INSERT INTO SxReservationContacts (ReservationID, ContactID, HaveAccount) VALUES (@p0, @p1, @p2)", 41, 21, true);
            // A 250 amount on reservation 41, effective and created today. It has no
            // PaymentTypeID, so SdhInvoice would mark it as not a payment and the deposit ledger
            // query, which needs a PaymentTypeID, would leave it out.
            seed("INSERT INTO SdTransactions (TransactionID, ReservationID, ContactID, ProductID, Amount, DateEffective, DateCreated) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                51, 41, 21, 11, 250m, DateTime.Today, DateTime.Today);

            Console.WriteLine("Rooms for " + lTomorrow.ToShortDateString() + ":");
            // The room query covers one night, from tomorrow to the day after.
            foreach (var lRoom in AllocationsClass.GetAllocatableRooms(lTomorrow, lTomorrow.AddDays(1), 1))
                Console.WriteLine("  " + lRoom.Name + " (" + lRoom.Description + "): " + (lRoom.HasReservation ? "booked" : "free"));

            Console.WriteLine("Arriving tomorrow:");
            foreach (var lArrival in SdhReservation.ListReservationsArriving(lTomorrow, lTomorrow))
                Console.WriteLine("  #" + lArrival.ReservationID + " " + lArrival.Status + ", " + lArrival.RoomName + ", " + lArrival.Nights + " nights, from " + lArrival.Source +
                    ", guests: " + string.Join(", ", lArrival.Guests.ConvertAll(g => g.Firstname + " " + g.Lastname)));

            Console.WriteLine("Check-out of #41:");
            // The message can span several lines. Each newline gets two spaces after it, so every
            // line stays indented under the heading.
            Console.WriteLine("  " + AllowCheckOut.GetAllowCheckOutMsg(41, false, false).MessageText.Replace("\n", "\n  "));

            Console.WriteLine("Debtors today:");
            foreach (var lDebtor in SdhDebtors.DebtorsBasedOnTransactions.GetReportData(DateTime.Today))
                Console.WriteLine("  " + lDebtor.Name + " (reservation " + lDebtor.ReservationID + "): charges " + DayEndAnalysisClass.formatStringForDayEnd(lDebtor.Charges));
        }
    }
}
