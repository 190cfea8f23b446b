using System;
using System.Collections.Generic;

namespace Structs
{
    /// <summary>
    /// Count and total of an agent's bookings in one reservation state.
    /// </summary>
    public struct Function
    {
        public Enums.functions mFunction;
        public string mDescription;
        public int mCount;
        public decimal mAmount;
    }

    public struct Reservations
    {
        public int mReservationID;
        public string mGuestName;
        public string mProductDetails;
        public DateTime mArrival;
        public DateTime mDeparture;
        public decimal mAmount;
    }

    /// <summary>
    /// One debtor line: an account (ReservationID and ContactID -1) or a guest on a reservation
    /// (AccountID -1).
    /// </summary>
    public struct DebtorsBasedOnTransactionsItem
    {
        public int ReservationID;
        public int ContactID;
        public int AccountID;
        public string Name;
        public decimal Charges;
        public decimal Expenses;
        public decimal Refunds;
        public decimal Payments;
    }

    /// <summary>
    /// Compared by value, so the same account with the same figures is listed once.
    /// </summary>
    public struct BillingAccountDetails
    {
        public int ID;
        public decimal Balance;
        public bool IsAllInvoiced;
        public bool IsContact;
    }

    /// <summary>
    /// A day-end (SdSalesRecon) with its ledger balances and the payments the deposit ledger reads.
    /// </summary>
    public struct AccountingReconStruct
    {
        public decimal DepositLedgerOpening;
        public decimal InHouseLedgerOpening;
        public decimal DebtorLedgerOpening;
        public decimal DebtorLedgerClosing;
        public decimal OpeningBalance;
        public int MinReconID;
        public DateTime ReconDate;
        public DateTime PrevReconDate;
        public List<AccountingTransStruct> Transactions;
    }

    public struct AccountingTransStruct
    {
        public int TransactionID;
        public int ReconID;
        public int ReservationID;
        public int AccountID;
        public int PaymentTypeID;
        public int DebtorsDayEnd;
        public int InHouseDayEnd;
        public DateTime EffectiveDate;
        public DateTime CreatedDate;
        public bool IsReversal;
        public decimal Amount;
        public string Description;
    }

    /// <summary>
    /// What a deposit ledger row stands for, so its detail rows can be built from it.
    /// </summary>
    public struct TagStruct
    {
        public string Description;
        public bool DepositsReceived;
        public bool DepositsApplied;
        public int ReservationID;
        public int AccountID;
    }
}
