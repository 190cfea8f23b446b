/*
 * Checks SdhReservation's look-ups and updates, and ApplyExchangeRate, against the shared test
 * database. The constructor clears it and seeds two contacts, an agent account and a venue
 * product; seedConference adds a conference with its group master, a member and a conference room,
 * which most tests build on. Each test inserts its own rows, calls the static methods, and reads
 * results back with column() or the returned structures. mDay lies twenty days ahead, so arrivals
 * and cancellations dated from it fall in the future on any run date.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Xunit;
using BelraBex;

namespace BelraBex.Tests
{
    [Collection("Database")]
    public class ReservationTests
    {
        private readonly DatabaseFixture mDb;
        private readonly DateTime mDay = DateTime.Today.AddDays(20);

        public ReservationTests(DatabaseFixture pDb)
        {
            mDb = pDb;
            mDb.Clear();
            mDb.Insert("SdContacts", new { ContactID = 201, Firstname = "Ann", Lastname = "Lee", EmailAddress = "ann@example.org", TelNumberCell = "555-1" });
            mDb.Insert("SdContacts", new { ContactID = 202, Firstname = "Bo", Lastname = "Kim", EmailAddress = "bo@example.org", TelNumberCell = "555-2" });
            mDb.Insert("SdAccounts", new { AccountID = 250, Name = "Travel Co" });
            mDb.Insert("GarletorProducts", new { ProductID = 260, VenueID = 1, Name = "Room 7" });
        }

        // A conference (2100) with its accommodation group master (2101), a member (2102) and a
        // conference room (2103).
        private void seedConference(int pMasterTypeID)
        {
            // The conference row points Conf_ReservationID at itself.
            mDb.Insert("SdReservations", new { ReservationID = 2100, Conf_ReservationID = 2100, IsConference = true, IsActive = true, ConferenceTypeID = 7, GroupName = "Expo", ReservationStatusID = 1 });
            // The group master points Group_ReservationID at itself and carries the rate IDs,
            // type, guest and agent that the look-ups read; pMasterTypeID sets the type that
            // decides whether conference rates count as complimentary.
            mDb.Insert("SdReservations", new { ReservationID = 2101, Conf_ReservationID = 2100, Group_ReservationID = 2101, IsActive = true, ReservationStatusID = 1,
                RateNameID = 3, CustomRateID = 9, ReservationTypeID = pMasterTypeID, ContactID = 201, Agent_AccountID = 250, GroupName = "Expo" });
            // The member belongs to the master's group but has no agent account, so it has no
            // pay-responsible name.
            mDb.Insert("SdReservations", new { ReservationID = 2102, Conf_ReservationID = 2100, Group_ReservationID = 2101, IsActive = true, ContactID = 202 });
            // The conference room carries product 260 and rate name 4, which the conference-room
            // look-ups return.
            mDb.Insert("SdReservations", new { ReservationID = 2103, Conf_ReservationID = 2100, IsConfRoom = true, IsActive = true, ProductID = 260, RateNameID = 4 });
            mDb.Insert("SxReservationContacts", new { ReservationID = 2101, ContactID = 201 });
        }

        [Fact]
        public void ListReservationsArrivingGivesTheWindowsArrivalsWithGuests()
        {
            // 2001 is confirmed and 2002 provisional, both inside the two-day window; 2003 is a
            // no-show and 2004 arrives outside the window, so neither is listed. 2001 gets two
            // guests and 2002 none.
            mDb.Insert("SdReservations", new { ReservationID = 2001, IsActive = true, ReservationStatusID = 1, DateArrival = mDay, DateDepart = mDay.AddDays(3), ProductID = 260, Other_AccountID = 250 });
            mDb.Insert("SdReservations", new { ReservationID = 2002, IsActive = true, ReservationStatusID = 0, DateArrival = mDay.AddDays(1), DateDepart = mDay.AddDays(2), ProductID = 260 });
            mDb.Insert("SdReservations", new { ReservationID = 2003, IsActive = true, NoShow = true, DateArrival = mDay, DateDepart = mDay.AddDays(1) });
            mDb.Insert("SdReservations", new { ReservationID = 2004, IsActive = true, DateArrival = mDay.AddDays(5), DateDepart = mDay.AddDays(6) });
            mDb.Insert("SxReservationContacts", new { ReservationID = 2001, ContactID = 201 });
            mDb.Insert("SxReservationContacts", new { ReservationID = 2001, ContactID = 202 });

            var lArrivals = SdhReservation.ListReservationsArriving(mDay, mDay.AddDays(1)).OrderBy(a => a.ReservationID).ToList();

            Assert.Equal(new[] { 2001, 2002 }, lArrivals.Select(a => a.ReservationID));
            Assert.Equal(new[] { "Confirmed", "Provisional" }, lArrivals.Select(a => a.Status));
            // Nights is depart minus arrival, three here; Source comes from Other_AccountID and
            // RoomName from the product.
            Assert.Equal(3, lArrivals[0].Nights);
            Assert.Equal("Travel Co", lArrivals[0].Source);
            Assert.Equal("Room 7", lArrivals[0].RoomName);
            Assert.Equal(new[] { "Ann", "Bo" }, lArrivals[0].Guests.Select(g => g.Firstname));
            Assert.Equal("ann@example.org", lArrivals[0].Guests[0].Email);
            Assert.Empty(lArrivals[1].Guests);
            // With the database unreachable, the failure WithoutDatabase returns has a message
            // starting "Could not".
            Assert.StartsWith("Could not", mDb.WithoutDatabase(() => SdhReservation.ListReservationsArriving(mDay, mDay))?.Message);
        }

        [Fact]
        public void ConferenceLookUps()
        {
            seedConference(1);
            // A stand-alone reservation with status 2, for the status look-up.
            mDb.Insert("SdReservations", new { ReservationID = 2104, IsActive = true, ReservationStatusID = 2 });
            // Charges total 100 + 50.5 = 150.5; the payment, the transaction with a cancel link
            // and the one at venue 2 are all left out.
            mDb.Insert("SdTransactions", new { TransactionID = 2110, Conf_ReservationID = 2100, VenueID = 1, Amount = 100m });
            mDb.Insert("SdTransactions", new { TransactionID = 2111, Conf_ReservationID = 2100, VenueID = 1, Amount = 50.5m });
            mDb.Insert("SdTransactions", new { TransactionID = 2112, Conf_ReservationID = 2100, VenueID = 1, Amount = -30m, PaymentTypeID = 1 });
            mDb.Insert("SdTransactions", new { TransactionID = 2113, Conf_ReservationID = 2100, VenueID = 1, Amount = 40m, Cancel_TransactionID = 2114 });
            mDb.Insert("SdTransactions", new { TransactionID = 2115, Conf_ReservationID = 2100, VenueID = 2, Amount = 70m });

            // The guest name comes from the master's contact, and the pay-responsible name from
            // its agent account; the member gives an empty string.
            Assert.Equal("Ann Lee", SdhReservation.GetGuestName(2101));
            Assert.Equal("Travel Co", SdhReservation.GetPayRespName(2101));
            Assert.Equal("", SdhReservation.GetPayRespName(2102));
            Assert.Equal(2100, SdhReservation.GetConferenceID(2102));
            Assert.Equal(2100, SdhReservation.GetConferenceReservationID(2100));
            Assert.Equal(7, SdhReservation.GetConferenceTypeID(2100));
            Assert.Equal(2, SdhReservation.GetReservationStatusID(2104));
            Assert.Equal("Expo", SdhReservation.GetConferenceName(2100));
            Assert.Equal(3, SdhReservation.GetRateNameID(2101));
            Assert.Equal(260, SdhReservation.GetFirstVenueProductIDFromConference(2100));
            Assert.Equal(150.5m, SdhReservation.CalcChargesOnConference(2100));

            // The master accommodation is the group master; its folio is its own ID and its one
            // contact comes from SxReservationContacts.
            var lMaster = SdhReservation.GetConfMasterAccom(2100);
            Assert.Equal(2101, lMaster.ReservationID);
            Assert.Equal(2101, lMaster.GroupReservationFolio);
            Assert.Equal("Lee", lMaster.Contacts.Single().Lastname);
            Assert.Equal(Enums.ReservationStatus.Confirmed, new SdhReservation(2101).ReservationStatusID);
        }

        [Fact]
        public void IsGroupBookingForMemberStandAloneAndMissing()
        {
            seedConference(1);
            mDb.Insert("SdReservations", new { ReservationID = 2104, IsActive = true });

            // A member returns its master's ID, and a stand-alone reservation and a missing ID
            // both return -1.
            Assert.Equal(2101, SdhReservation.IsGroupBooking(2102));
            Assert.Equal(-1, SdhReservation.IsGroupBooking(2104));
            Assert.Equal(-1, SdhReservation.IsGroupBooking(2999));
        }

        [Fact]
        public void GetConfRateIDsIsComplimentaryOnlyForTypeOne()
        {
            seedConference(1);
            int lRateNameID = 0;
            // With the last argument false the master's rate name 3 and custom rate 9 come back,
            // complimentary because its type is 1; the value passed in by ref is overwritten.
            SdhReservation.GetConfRateIDs(2100, ref lRateNameID, out int lCustomRateID, out bool lIsComplimentary, false);
            Assert.Equal(new object[] { 3, 9, true }, new object[] { lRateNameID, lCustomRateID, lIsComplimentary });

            // With true the conference room's rate name 4 comes back, with custom rate -1 and not
            // complimentary.
            SdhReservation.GetConfRateIDs(2100, ref lRateNameID, out lCustomRateID, out lIsComplimentary, true);
            Assert.Equal(new object[] { 4, -1, false }, new object[] { lRateNameID, lCustomRateID, lIsComplimentary });

            mDb.Exec("UPDATE SdReservations SET ReservationTypeID=@TypeID WHERE ReservationID=@ResID", new { TypeID = 2, ResID = 2101 });
            // Master type 2 is not complimentary, and an unknown conference gives -1, -1 and
            // false.
            SdhReservation.GetConfRateIDs(2100, ref lRateNameID, out lCustomRateID, out lIsComplimentary, false);
            Assert.False(lIsComplimentary);
            SdhReservation.GetConfRateIDs(2999, ref lRateNameID, out lCustomRateID, out lIsComplimentary, false);
            Assert.Equal(new object[] { -1, -1, false }, new object[] { lRateNameID, lCustomRateID, lIsComplimentary });
        }

        private object column(string pColumn, int pResID)
        {
            // Reads one column of one reservation, with the reservation ID passed as a parameter.
            return mDb.Scalar("SELECT " + pColumn + " FROM SdReservations WHERE ReservationID=@ResID", new { ResID = pResID });
        }

        [Fact]
        public void UpdatesAreWrittenToTheReservation()
        {
            seedConference(1);
            // A reservation outside the conference, with a web reservation number and an
            // auto-cancel date to clear.
            mDb.Insert("SdReservations", new { ReservationID = 2120, VenueID = 1, WebResNumber = "W-1", AutoCancelDate = mDay });

            // Cancelling moves AutoCancelDate to the far-future date asserted below and sets
            // IsAutoCancel; a missing reservation returns false.
            Assert.True(SdhReservation.CancelAutoCancelDate(2120, true));
            Assert.Equal(new DateTime(9999, 12, 31), ((DateTime)column("AutoCancelDate", 2120)).Date);
            Assert.Equal(true, column("IsAutoCancel", 2120));
            Assert.False(SdhReservation.CancelAutoCancelDate(2999, true));

            // Across conference 2100, account -1 clears the master's Agent_AccountID to NULL, and
            // the member's Payment_ContactID becomes 202 and its ContactID 201.
            SdhReservation.SetAllPayRespID(2100, -1, 202, 201);
            Assert.Equal(new object[] { DBNull.Value, 202, 201 }, new[] { column("Agent_AccountID", 2101), column("Payment_ContactID", 2102), column("ContactID", 2102) });

            // The list overload returns true for a non-empty list and false for an empty one; the
            // conference room, never passed, stays unchecked.
            Assert.True(SdhReservation.SetWebChecked(new List<int> { 2101, 2102 }));
            SdhReservation.SetWebChecked(2120);
            // Each call gives its connection back, so a pool of one serves them all.
            Assert.Null(mDb.WithSettings("Max Pool Size=1;Connect Timeout=2", () => { SdhReservation.SetWebChecked(2120); SdhReservation.SetWebChecked(2120); }));
            Assert.False(SdhReservation.SetWebChecked(new List<int>()));
            Assert.Equal(new object[] { true, true, true, false }, new[] { column("IntChecked", 2101), column("IntChecked", 2102), column("IntChecked", 2120), column("IntChecked", 2103) });

            SdhReservation.SetCommissionRecalc(2120, true);
            Assert.Equal(true, column("CommissionRecalc", 2120));

            // The first call returns true and sets CCReported; the second, with 2, returns false
            // and the flag stays set.
            Assert.True(SdhReservation.SetCCReported("W-1", 1));
            Assert.False(SdhReservation.SetCCReported("W-1", 2));
            Assert.Equal(true, column("CCReported", 2120));
        }

        [Fact]
        public void GetCancelledReservationStructSplitsPastAndFuture()
        {
            mDb.Insert("SdUsers", new { UserID = 240, Username = "Sam", Lastname = "Desk" });
            // Pax is Adults plus Child1, 2 + 1 = 3, and CancelledBy joins the user's first and
            // last names.
            mDb.Insert("SdReservations", new { ReservationID = 2201, ContactID = 201, CancelReason = "Ill", Cancel_UserID = 240, Adults = 2, Child1 = 1, DateArrival = mDay, DateDepart = mDay.AddDays(2) });
            mDb.Insert("SdReservations", new { ReservationID = 2202, ContactID = 202, CancelReason = "Moved", Adults = 1, DateArrival = DateTime.Today.AddDays(-9), DateDepart = DateTime.Today.AddDays(-7) });
            mDb.Insert("SdReservations", new { ReservationID = 2203, ContactID = 202, CancelReason = "Wizard was cancelled", DateArrival = mDay, DateDepart = mDay.AddDays(1) });
            mDb.Insert("SdReservations", new { ReservationID = 2204, ContactID = 202, CancelReason = "Conf", Conf_ReservationID = 2100, DateArrival = mDay, DateDepart = mDay.AddDays(1) });

            // Only 2201 is listed as future: 2202 is in the past, and 2203, cancelled by the
            // wizard, and 2204, part of a conference, are left out.
            var lFuture = SdhReservation.GetCancelledReservationStruct(true).Single();
            Assert.Equal(2201, lFuture.ReservationID);
            Assert.Equal("Ann Lee", lFuture.GuestName);
            Assert.Equal(3, lFuture.Pax);
            Assert.Equal("Sam Desk", lFuture.CancelledBy);
            Assert.Equal(2202, SdhReservation.GetCancelledReservationStruct(false).Single().ReservationID);
        }

        [Fact]
        public void SaveRateToReservationOnOneOrTheWholeGroup()
        {
            seedConference(1);
            var lRes = new SdhReservation(2102);
            // With false only the member's rate is written; with true the whole group, master and
            // member, gets it, while the conference room, outside the group, keeps NULL.
            Assert.True(ApplyExchangeRate.SaveRateToReservation(ref lRes, false, 1.25m));
            Assert.Equal(new object[] { DBNull.Value, 1.25m }, new[] { column("CurrencyRate", 2101), column("CurrencyRate", 2102) });

            Assert.True(ApplyExchangeRate.SaveRateToReservation(ref lRes, true, 0.8m));
            Assert.Equal(new object[] { 0.8m, 0.8m, DBNull.Value }, new[] { column("CurrencyRate", 2101), column("CurrencyRate", 2102), column("CurrencyRate", 2103) });
            // A group save also dates the master's CurrencyDateTime today.
            Assert.Equal(DateTime.Today, new SdhReservation(2101).CurrencyDateTime);
        }
    }
}
