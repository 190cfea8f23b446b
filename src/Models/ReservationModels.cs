/*
 * Plain data carriers with no behaviour. An arrivals list holds one ReservationArrivalModel per
 * reservation, with its guests as ReservationContactModel entries. CancelledReservations holds one
 * row of a cancellation list.
 */
using System;
using System.Collections.Generic;

namespace BelraBex
{
    /// <summary>
    /// One reservation of the arrivals list.
    /// </summary>
    public class ReservationArrivalModel
    {
        public int ReservationID { get; set; }
        public string Status { get; set; }
        public DateTime CheckInDate { get; set; }
        public DateTime CheckOutDate { get; set; }
        public string Source { get; set; }
        /// <summary>
        /// Stored as given; nothing here derives it from CheckInDate and CheckOutDate.
        /// </summary>
        public int Nights { get; set; }
        public int ProductID { get; set; }
        public string RoomName { get; set; }
        /// <summary>
        /// Program calls ConvertAll on this list without a null check, so whatever fills the model
        /// must set at least an empty list.
        /// </summary>
        public List<ReservationContactModel> Guests { get; set; }
    }

    public class ReservationContactModel
    {
        public int ID { get; set; }
        public string Email { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string Phone { get; set; }
    }

    /// <summary>
    /// One cancelled reservation, with who cancelled it and why.
    /// </summary>
    public class CancelledReservations
    {
        public int ReservationID { get; set; }
        public int RestoredReservationID { get; set; }
        public string GuestName { get; set; }
        public string GroupName { get; set; }
        public int Pax { get; set; }
        public DateTime DateArrival { get; set; }
        public DateTime DateDeparture { get; set; }
        public DateTime CancelledDate { get; set; }
        public string CancelledReason { get; set; }
        public string CancelledBy { get; set; }
    }
}
