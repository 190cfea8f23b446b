using static Zapper.Utils;
using Structs;

namespace JsonConverters
{
    /// <summary>
    /// One day-end as the day-end list shows it, every value already formatted.
    /// </summary>
    public class DayEndDataTableModel
    {
        public string ID;
        public string DateClosed;
        public string OpeningBalance;
        public string totalsales;
        public string totalexpenses;
        public string totalpayments;
        public string dayendtotal;
        public string closingbalance;
        public string CreatedUser;
        public string dateCreated;
        public string dateExported;
        public string StockClosed;
        public string TBOpeningBalance;
        public string Revenue;
        public string NonRevenue;
        public string DepositActivity;
        public string TBClosingBalance;
    }
}

namespace TCP
{
    /// <summary>
    /// The deposit ledger report: its heading, its rows, or the reason it has none.
    /// </summary>
    public class DepositLedgerModel
    {
        public DepositLedgerLabel Labels;
        public System.Collections.Generic.List<DepositLedgerRow> Rows;
        public string ErrorMessage;
    }

    public class DepositLedgerLabel
    {
        public string Date;
        public string DpLabel;
    }

    /// <summary>
    /// A summary or detail row of the deposit ledger; DR and CR hold formatted amounts.
    /// </summary>
    public class DepositLedgerRow
    {
        public string OBHeader;
        public string Description;
        public string Folio;
        public string EffectiveDate;
        public string CaptureDate;
        public string DR;
        public string CR;
        public bool FontBold;
        public TagStruct Tag;
        public tranType TransTypeID;
    }
}

namespace Zapper
{
    public static class Utils
    {
        /// <summary>
        /// The kind of transaction a report row lists.
        /// </summary>
        public enum tranType { payments }
    }
}
