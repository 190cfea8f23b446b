/*
 * Checks room allocation against a freshly seeded venue: which rooms can be allocated in a date
 * window and whether they are booked, how saving assigns IDs and writes the activity log, how
 * updates and removals behave, and which allocations a window returns. Each test gets a new
 * instance, so the constructor clears the database and seeds the same products first. Of the
 * seeded products, only 101 and 102 are active, visible, of room type (ProductTypeType 0) and in
 * venue 1, and the assertions expect exactly those two.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Xunit;
using BelraBex;

namespace BelraBex.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, which matters because they all
    /// share one database through the fixture.
    /// </summary>
    [Collection("Database")]
    public class AllocationTests
    {
        private readonly DatabaseFixture mDb;
        /// <summary>
        /// Ten days ahead, so that every window these tests use lies in the future.
        /// </summary>
        private readonly DateTime mDay = DateTime.Today.AddDays(10);

        public AllocationTests(DatabaseFixture pDb)
        {
            mDb = pDb;
            mDb.Clear();
            mDb.Insert("GarletorProductTypes", new { ProductTypeID = 1, ProductTypeType = 0 });
            mDb.Insert("GarletorProductTypes", new { ProductTypeID = 2, ProductTypeType = 1 });
            mDb.Insert("GarletorProducts", new { ProductID = 101, VenueID = 1, Name = "Room 1", Description = "Sea view", ProductTypeID = 1, IsActive = true, IsHidden = false });
            mDb.Insert("GarletorProducts", new { ProductID = 102, VenueID = 1, Name = "Room 2", Description = "Garden", ProductTypeID = 1, IsActive = true, IsHidden = false });
            mDb.Insert("GarletorProducts", new { ProductID = 103, VenueID = 1, Name = "Hidden", ProductTypeID = 1, IsActive = true, IsHidden = true });
            mDb.Insert("GarletorProducts", new { ProductID = 104, VenueID = 1, Name = "Closed", ProductTypeID = 1, IsActive = false, IsHidden = false });
            mDb.Insert("GarletorProducts", new { ProductID = 105, VenueID = 1, Name = "Dinner", ProductTypeID = 2, IsActive = true, IsHidden = false });
            mDb.Insert("GarletorProducts", new { ProductID = 106, VenueID = 2, Name = "Other venue", ProductTypeID = 1, IsActive = true, IsHidden = false });
        }

        /// <summary>
        /// Builds an allocation for venue 1, the only venue these tests query.
        /// </summary>
        private Allocation allocation(int pProductID, DateTime pFrom, DateTime pTo)
        {
            return new Allocation() { ProductID = pProductID, VenueID = 1, FromDate = pFrom, ToDate = pTo };
        }

        [Fact]
        public void GetAllocatableRoomsMarksTheBookedRoom()
        {
            mDb.Insert("SdReservations", new { ReservationID = 1001, ProductID = 101, IsActive = true, DateArrival = mDay.AddDays(1), DateDepart = mDay.AddDays(3) });
            mDb.Insert("SdReservations", new { ReservationID = 1002, ProductID = 102, IsActive = false, DateArrival = mDay.AddDays(1), DateDepart = mDay.AddDays(3) });
            // Leaves on the morning the period starts, so it does not overlap.
            mDb.Insert("SdReservations", new { ReservationID = 1003, ProductID = 102, IsActive = true, DateArrival = mDay, DateDepart = mDay.AddDays(2) });

            // The window runs from day 2 to day 4. Reservation 1001 (days 1–3, active) overlaps
            // it, so room 101 is booked. Reservation 1002 is inactive, and 1003 departs on day 2,
            // the start of the window, so room 102 is free.
            var lRooms = AllocationsClass.GetAllocatableRooms(mDay.AddDays(2), mDay.AddDays(4), 1);

            Assert.Equal(new[] { 101, 102 }, lRooms.Select(r => r.ProductID));
            Assert.Equal(new[] { true, false }, lRooms.Select(r => r.HasReservation));
            Assert.Equal("Sea view", lRooms[0].Description);
        }

        [Fact]
        public void SaveUpdateAndRemoveAllocations()
        {
            var lNew = new List<Allocation> { allocation(101, mDay, mDay.AddDays(5)), allocation(102, mDay, mDay.AddDays(2)) };
            Assert.True(AllocationsClass.SaveAllocations(lNew, 7));
            // SaveAllocations writes the new IDs back into the passed objects. The expected values
            // 1 and 2 assume IDs start at 1 after Clear.
            Assert.Equal(new[] { 1, 2 }, lNew.Select(a => a.AllocationID));

            lNew[1].ToDate = mDay.AddDays(3);
            Assert.True(lNew[1].Save(7));
            var lSaved = AllocationsClass.GetAllAllocations(1).OrderBy(a => a.AllocationID).ToList();
            Assert.Equal(new[] { "Room 1", "Room 2" }, lSaved.Select(a => a.Name));
            Assert.Equal(mDay.AddDays(3), lSaved[1].ToDate);
            // The two added allocations are logged, and the update is not.
            Assert.Equal(2, mDb.Scalar("SELECT COUNT(*) FROM SdActivityLog WHERE UserID=@UserID", new { UserID = 7 }));
            Assert.StartsWith("User added room(s) to allocated list from", (string)mDb.Scalar("SELECT Description FROM SdActivityLog"));

            // After the first allocation is removed, only ID 2 is listed for the venue.
            Assert.True(AllocationsClass.RemoveAllocations(new List<Allocation> { lSaved[0] }, 7));
            Assert.Equal(new[] { 2 }, AllocationsClass.GetAllAllocations(1).Select(a => a.AllocationID));
        }

        [Fact]
        public void GetAllocationsKeepsThoseOverlappingTheWindow()
        {
            AllocationsClass.SaveAllocations(new List<Allocation> { allocation(101, mDay, mDay.AddDays(4)), allocation(102, mDay.AddDays(30), mDay.AddDays(34)) }, 7);

            // The window covers days 3–10. The allocation for 101 (days 0–4) overlaps it, and the
            // one for 102 (days 30–34) does not, yet GetAllAllocations still returns both.
            Assert.Equal(new[] { 101 }, AllocationsClass.GetAllocations(mDay.AddDays(3), mDay.AddDays(10), 1).Select(a => a.ProductID));
            Assert.Equal(2, AllocationsClass.GetAllAllocations(1).Count);
        }
    }
}
