namespace Enums
{
    public enum ActivityCategory { System }

    /// <summary>
    /// GarletorExpenseTypes ids of the expenses that are never billed to a guest.
    /// </summary>
    public enum ExpenseTypes { Commission = 1, Shares = 2 }

    public enum functions { Unspecified, Inhouse, Confirmed, Provisional, Activeout }

    /// <summary>
    /// SdReservations.ReservationStatusID as the debtors summary names it; the same numbers as
    /// ReservationStatus (Provisional is Blocked).
    /// </summary>
    public enum reservationStatus { Provisional = 0, Confirmed = 1, Inhouse = 2, ActiveOut = 4 }

    /// <summary>
    /// SdReservations.ReservationStatusID; Departed and ActiveOut are the checked-out ones.
    /// </summary>
    public enum ReservationStatus { Blocked = 0, Confirmed = 1, InHouse = 2, Departed = 3, ActiveOut = 4, Waiting = 5 }

    /// <summary>
    /// Display words of the reservation states.
    /// </summary>
    public enum ReservationStatusConsts { Provisional, Confirmed, Blocked }
}
