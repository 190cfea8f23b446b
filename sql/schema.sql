-- BelraBex database: the tables and columns the library reads and writes (SQL Server, T-SQL).
-- Batches are separated by GO.

CREATE TABLE SdReservations (
    ReservationID INT NOT NULL PRIMARY KEY,
    ReservationTypeID INT NULL,
    VenueID INT NULL,
    ContactID INT NULL,
    Other_AccountID INT NULL,
    Agent_AccountID INT NULL,
    Group_ReservationID INT NULL,
    UserID INT NULL,
    ProductID INT NULL,
    ReferalID INT NULL,
    RateNameID INT NULL,
    ReservationStatusID INT NOT NULL DEFAULT 0,
    DateCreated DATETIME NULL,
    DateArrival DATETIME NULL,
    DateDepart DATETIME NULL,
    Adults INT NOT NULL DEFAULT 0,
    Child1 INT NOT NULL DEFAULT 0,
    Child2 INT NOT NULL DEFAULT 0,
    Child3 INT NOT NULL DEFAULT 0,
    DepositAmount DECIMAL(18,2) NULL,
    GroupName NVARCHAR(100) NULL,
    VATRegNo NVARCHAR(50) NULL,
    WebResNumber NVARCHAR(50) NULL,
    Attention NVARCHAR(100) NULL,
    Voucher NVARCHAR(50) NULL,
    Remarks NVARCHAR(MAX) NULL,
    ETA DATETIME NULL,
    ETD DATETIME NULL,
    DepositPercentage DECIMAL(18,2) NULL,
    SpecialColor INT NULL,
    TempStorage BIT NOT NULL DEFAULT 0,
    ColForeR INT NULL,
    ColForeG INT NULL,
    ColForeB INT NULL,
    ColBackR INT NULL,
    ColBackG INT NULL,
    ColBackB INT NULL,
    StartTime DATETIME NULL,
    EndTime DATETIME NULL,
    IsActive BIT NOT NULL DEFAULT 0,
    Is24Hours BIT NOT NULL DEFAULT 0,
    AgentAsked BIT NOT NULL DEFAULT 0,
    GuestPays BIT NOT NULL DEFAULT 0,
    IsConverted BIT NOT NULL DEFAULT 0,
    IgnoreAuto BIT NOT NULL DEFAULT 0,
    Account_ContactID INT NULL,
    CancelDate DATETIME NULL,
    CancelReason NVARCHAR(500) NULL,
    Cancel_UserID INT NULL,
    NoMove BIT NOT NULL DEFAULT 0,
    UserField1 NVARCHAR(100) NULL,
    UserField2 NVARCHAR(100) NULL,
    UserField3 NVARCHAR(100) NULL,
    MarketCategoryID INT NULL,
    Conf_ReservationID INT NULL,
    IsConfRoom BIT NOT NULL DEFAULT 0,
    IsTentative BIT NOT NULL DEFAULT 0,
    ConferenceTypeID INT NULL,
    IsConference BIT NOT NULL DEFAULT 0,
    CommRecalc BIT NOT NULL DEFAULT 0,
    ConfDepositDate DATETIME NULL,
    ConfPaymentdate DATETIME NULL,
    ConfDepositAmount DECIMAL(18,2) NULL,
    ConfPaymentAmount DECIMAL(18,2) NULL,
    ConfDepositPercentage DECIMAL(18,2) NULL,
    ConfPaymentPercentage DECIMAL(18,2) NULL,
    IntChecked BIT NOT NULL DEFAULT 0,
    DepositRecalc BIT NOT NULL DEFAULT 0,
    Payment_ContactID INT NULL,
    BalanceGuest DECIMAL(18,2) NULL,
    BalanceCompany DECIMAL(18,2) NULL,
    Responsible_UserID INT NULL,
    WebGUIDno NVARCHAR(50) NULL,
    WebGroupGUIDno NVARCHAR(50) NULL,
    HoldExpire DATETIME NULL,
    DepositDateType INT NULL,
    DepositAccType INT NULL,
    DepositLessComm BIT NOT NULL DEFAULT 0,
    DepositNoDays INT NULL,
    ChargeMaster BIT NOT NULL DEFAULT 0,
    ReservationReasonID INT NULL,
    NoShow BIT NOT NULL DEFAULT 0,
    AcceptPrice BIT NOT NULL DEFAULT 0,
    CommissionRecalc BIT NOT NULL DEFAULT 0,
    DepositDate DATETIME NULL,
    DisableMovingRooms BIT NOT NULL DEFAULT 0,
    DisableADdates BIT NOT NULL DEFAULT 0,
    CRSFolio NVARCHAR(50) NULL,
    InternationalGroundHandler NVARCHAR(100) NULL,
    LocalGroundHandler NVARCHAR(100) NULL,
    PricePerdayChild1 DECIMAL(18,2) NULL,
    PricePerdayChild2 DECIMAL(18,2) NULL,
    PricePerdayChild3 DECIMAL(18,2) NULL,
    PricePerdayExtraAdult DECIMAL(18,2) NULL,
    PricePerdaySingle DECIMAL(18,2) NULL,
    PricePerdayUnit DECIMAL(18,2) NULL,
    AccomodationTotal DECIMAL(18,2) NULL,
    Agent2_AccountID INT NULL,
    CRS_GroupID INT NULL,
    CRS_MustCancell BIT NOT NULL DEFAULT 0,
    AutomateGroupCharges BIT NOT NULL DEFAULT 0,
    PricePerDaySharing DECIMAL(18,2) NULL,
    CreatedBy INT NULL,
    ChannelID INT NULL,
    NoChargeChild1 BIT NOT NULL DEFAULT 0,
    NoChargeChild2 BIT NOT NULL DEFAULT 0,
    NoChargeChild3 BIT NOT NULL DEFAULT 0,
    NoChargeSingleAdult BIT NOT NULL DEFAULT 0,
    NoChargeSharingAdult BIT NOT NULL DEFAULT 0,
    NoChargeExtraAdult BIT NOT NULL DEFAULT 0,
    NoChargeUnitPrice BIT NOT NULL DEFAULT 0,
    DisableCancelRooms BIT NOT NULL DEFAULT 0,
    DisableSplitRooms BIT NOT NULL DEFAULT 0,
    DisableRemoveFromGroup BIT NOT NULL DEFAULT 0,
    CreatedByPMS BIT NOT NULL DEFAULT 0,
    POSBlock BIT NOT NULL DEFAULT 0,
    CustomRateID INT NULL,
    RateTotal DECIMAL(18,2) NULL,
    IntTourOperatorID INT NULL,
    CreatedVersion NVARCHAR(20) NULL,
    FromVenueID INT NULL,
    OnlineCommissionPerc DECIMAL(18,2) NULL,
    OnlineCommissionAmount DECIMAL(18,2) NULL,
    OnlineDepositTotal DECIMAL(18,2) NULL,
    OnlineCommissionDeducted BIT NOT NULL DEFAULT 0,
    FromOwnWebsite BIT NOT NULL DEFAULT 0,
    SurveyManualControl BIT NOT NULL DEFAULT 0,
    SurveyUploaded BIT NOT NULL DEFAULT 0,
    CustomDeposit BIT NOT NULL DEFAULT 0,
    ForceLongStayRule BIT NOT NULL DEFAULT 0,
    ExcludeCommission BIT NOT NULL DEFAULT 0,
    ReservationText3ID INT NULL,
    CurrencyRate DECIMAL(18,6) NULL,
    CurrencyDateTime DATETIME NULL,
    Split_ReservationID INT NULL,
    KeyCardCreated BIT NOT NULL DEFAULT 0,
    ExcludeLocalPricePDF BIT NOT NULL DEFAULT 0,
    AutoCancelDate DATETIME NULL,
    IsAutoCancel BIT NOT NULL DEFAULT 0,
    HasVirtualCardPayment BIT NOT NULL DEFAULT 0,
    VirtualCC NVARCHAR(50) NULL,
    CCReported BIT NOT NULL DEFAULT 0,
    Restored_ReservationID INT NULL
)
GO

CREATE TABLE SdContacts (
    ContactID INT NOT NULL PRIMARY KEY,
    Firstname NVARCHAR(100) NULL,
    Lastname NVARCHAR(100) NULL,
    EmailAddress NVARCHAR(200) NULL,
    TelNumberCell NVARCHAR(50) NULL
)
GO

CREATE TABLE SxReservationContacts (
    ReservationID INT NOT NULL,
    ContactID INT NOT NULL,
    HaveAccount BIT NOT NULL DEFAULT 0,
    PRIMARY KEY (ReservationID, ContactID)
)
GO

CREATE TABLE SdAccounts (
    AccountID INT NOT NULL PRIMARY KEY,
    Name NVARCHAR(100) NULL
)
GO

CREATE TABLE SdUsers (
    UserID INT NOT NULL PRIMARY KEY,
    Username NVARCHAR(100) NULL,
    Lastname NVARCHAR(100) NULL
)
GO

CREATE TABLE GarletorProductTypes (
    ProductTypeID INT NOT NULL PRIMARY KEY,
    ProductTypeType INT NOT NULL DEFAULT 0
)
GO

CREATE TABLE GarletorProducts (
    ProductID INT NOT NULL PRIMARY KEY,
    VenueID INT NULL,
    Name NVARCHAR(100) NULL,
    Description NVARCHAR(200) NULL,
    ProductTypeID INT NULL,
    IsActive BIT NOT NULL DEFAULT 0,
    IsHidden BIT NOT NULL DEFAULT 0
)
GO

CREATE TABLE GarletorExpenseTypes (
    ExpenseTypeID INT NOT NULL PRIMARY KEY,
    ShowRefund BIT NOT NULL DEFAULT 0
)
GO

-- Nightly price of a rate name for a room, and the custom rates a reservation can pick instead.
CREATE TABLE GarletorRates (
    RateNameID INT NOT NULL,
    ProductID INT NOT NULL,
    Price DECIMAL(18,2) NOT NULL DEFAULT 0,
    PRIMARY KEY (RateNameID, ProductID)
)
GO

CREATE TABLE SdCustomRates (
    CustomRateID INT NOT NULL PRIMARY KEY,
    Price DECIMAL(18,2) NOT NULL DEFAULT 0
)
GO

-- Amounts are signed: charges positive, payments and refunds negative.
CREATE TABLE SdTransactions (
    TransactionID INT NOT NULL PRIMARY KEY,
    ReservationID INT NULL,
    ContactID INT NULL,
    AccountID INT NULL,
    ProductID INT NULL,
    LevyID INT NULL,
    ExpenseTypeID INT NULL,
    PaymentTypeID INT NULL,
    Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
    DateEffective DATETIME NULL,
    DateCreated DATETIME NULL,
    Cancel_TransactionID INT NULL,
    TransferedFrom_ReservationID INT NULL,
    Conf_ReservationID INT NULL,
    VenueID INT NULL,
    Description NVARCHAR(200) NULL,
    UserID INT NULL,
    SalesReconID INT NULL,
    DebtorsDayEndID INT NULL,
    InHouseDayEndID INT NULL,
    IsReversal BIT NOT NULL DEFAULT 0,
    IsPOS BIT NOT NULL DEFAULT 0,
    PESSID INT NULL
)
GO

CREATE TABLE SdInvoices (
    InvoiceID INT NOT NULL PRIMARY KEY,
    InvoiceNo NVARCHAR(20) NULL,
    InvoiceDate DATETIME NULL,
    Comments NVARCHAR(500) NULL,
    UserID INT NULL,
    ReservationID INT NULL,
    ContactID INT NULL,
    AccountID INT NULL,
    IsCancelled BIT NOT NULL DEFAULT 0
)
GO

CREATE TABLE SxInvoiceTransaction (
    InvoiceID INT NOT NULL,
    TransactionID INT NOT NULL,
    Amount DECIMAL(18,2) NOT NULL DEFAULT 0,
    IsPayment BIT NOT NULL DEFAULT 0,
    IsAllocated BIT NOT NULL DEFAULT 0,
    IsCancelled BIT NOT NULL DEFAULT 0,
    PRIMARY KEY (InvoiceID, TransactionID)
)
GO

CREATE TABLE SdAllocations (
    AllocationID INT NOT NULL PRIMARY KEY,
    VenueID INT NULL,
    ProductID INT NULL,
    FromDate DATETIME NULL,
    ToDate DATETIME NULL
)
GO

CREATE TABLE SdSalesRecon (
    SalesReconID INT NOT NULL PRIMARY KEY,
    SalesReconDate DATETIME NULL,
    OpeningBalance DECIMAL(18,2) NULL,
    ClosingBalance DECIMAL(18,2) NULL,
    TotalExpenses DECIMAL(18,2) NULL,
    TotalSales DECIMAL(18,2) NULL,
    TotalPayments DECIMAL(18,2) NULL,
    DayEndTotal DECIMAL(18,2) NULL,
    CreatedUserID INT NULL,
    CreatedDate DATETIME NULL,
    TB_Opening DECIMAL(18,2) NULL,
    TB_Revenue DECIMAL(18,2) NULL,
    TB_NonRevenue DECIMAL(18,2) NULL,
    TB_Deposit DECIMAL(18,2) NULL,
    TB_Closing DECIMAL(18,2) NULL,
    DateExported DATETIME NULL,
    DepositLedger_Opening DECIMAL(18,2) NULL,
    DepositLedger_Closing DECIMAL(18,2) NULL,
    InHouseLedger_Closing DECIMAL(18,2) NULL,
    DebtorLedger_Opening DECIMAL(18,2) NULL,
    DebtorLedger_Closing DECIMAL(18,2) NULL
)
GO

CREATE TABLE SdClosingStock (
    DayEndID INT NOT NULL PRIMARY KEY
)
GO

CREATE TABLE GarletorSequences (
    TableName NVARCHAR(100) NOT NULL PRIMARY KEY,
    LastValue INT NOT NULL
)
GO

CREATE TABLE SdActivityLog (
    ActivityID INT NOT NULL PRIMARY KEY,
    ActivityDate DATETIME NULL,
    Description NVARCHAR(500) NULL,
    CategoryID INT NULL,
    ReservationID INT NULL,
    UserID INT NULL
)
GO

-- The uncancelled point-of-sale transactions effective in the date range (whole days) that are on
-- no invoice yet, each sale's rows together.
CREATE PROCEDURE UnInvoicedPOSTrans @StartDate DATETIME, @EndDate DATETIME AS
SELECT T.TransactionID, T.PESSID, LTRIM(RTRIM(ISNULL(C.Firstname, '') + ' ' + ISNULL(C.Lastname, ''))) AS GuestName, T.DateEffective
FROM SdTransactions T LEFT JOIN SdContacts C ON C.ContactID = T.ContactID
WHERE T.IsPOS = 1 AND T.Cancel_TransactionID IS NULL
AND DATEDIFF(dd, @StartDate, T.DateEffective) >= 0 AND DATEDIFF(dd, T.DateEffective, @EndDate) >= 0
AND T.TransactionID NOT IN (SELECT X.TransactionID FROM SxInvoiceTransaction X WHERE X.IsCancelled = 0)
ORDER BY ISNULL(T.PESSID, 0), GuestName, T.TransactionID
GO
