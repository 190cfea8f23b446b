using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using Xunit;
using SBase;

namespace BelraBex.Tests
{
    /// <summary>
    /// The database the tests share: the schema that scripts/db.sh applied, reached through the
    /// SQL Server stand-in. Each test starts from empty tables and seeds its own rows.
    /// </summary>
    public class DatabaseFixture
    {
        private static readonly string[] mTables = { "SdReservations", "SdContacts", "SxReservationContacts", "SdAccounts", "SdUsers", "GarletorProductTypes",
            "GarletorProducts", "GarletorExpenseTypes", "GarletorRates", "SdCustomRates", "SdTransactions", "SdInvoices", "SxInvoiceTransaction",
            "SdAllocations", "SdSalesRecon", "SdClosingStock", "GarletorSequences", "SdActivityLog" };

        public DatabaseFixture()
        {
            Utils.ConnectionString = Environment.GetEnvironmentVariable("BELRABEX_CONNECTION") ?? "Data Source=127.0.0.1,1433;Initial Catalog=belrabex;User ID=sa;Password=standin;";
        }

        public void Clear()
        {
            Exec(string.Join(";", mTables.Select(t => "DELETE FROM " + t)));
            GarletorCache.ActiveVenue = new GarletorVenueInfo() { VenueID = 1, TimeArrive = TimeSpan.FromHours(14), TimeDepart = TimeSpan.FromHours(10) };
        }

        /// <summary>
        /// Inserts one row whose columns and values are the properties of pRow.
        /// </summary>
        public void Insert(string pTable, object pRow)
        {
            var lNames = pRow.GetType().GetProperties().Select(p => p.Name);
            Exec("INSERT INTO " + pTable + " (" + string.Join(",", lNames) + ") VALUES (" + string.Join(",", lNames.Select(n => "@" + n)) + ")", pRow);
        }

        /// <summary>
        /// The first value pSQL returns, with the properties of pArgs as its parameters.
        /// </summary>
        public object Scalar(string pSQL, object pArgs = null)
        {
            using (SqlConnection lConn = Utils.newConnection())
            using (SqlCommand lComm = command(pSQL, pArgs, lConn))
                return lComm.ExecuteScalar();
        }

        /// <summary>
        /// Each row pSQL returns, its values joined by "/" (NULL as empty).
        /// </summary>
        public string[] Rows(string pSQL, object pArgs = null)
        {
            var lRows = new List<string>();
            using (SqlConnection lConn = Utils.newConnection())
            using (SqlCommand lComm = command(pSQL, pArgs, lConn))
            using (SqlDataReader lReader = lComm.ExecuteReader())
            {
                while (lReader.Read())
                    lRows.Add(string.Join("/", Enumerable.Range(0, lReader.FieldCount).Select(i => Convert.ToString(lReader.GetValue(i), CultureInfo.InvariantCulture))));
            }
            return lRows.ToArray();
        }

        /// <summary>
        /// Runs pCall with pSettings added to the connection string, and gives back what it threw.
        /// </summary>
        public Exception WithSettings(string pSettings, Action pCall)
        {
            string lConnectionString = Utils.ConnectionString;
            Utils.ConnectionString = lConnectionString + ";" + pSettings;
            try
            {
                return Record.Exception(pCall);
            }
            finally
            {
                Utils.ConnectionString = lConnectionString;
            }
        }

        /// <summary>
        /// What pCall throws while the database cannot be reached.
        /// </summary>
        public Exception WithoutDatabase(Action pCall)
        {
            return WithSettings("Data Source=127.0.0.1,1;Connect Timeout=1", pCall);
        }

        public void Exec(string pSQL, object pArgs = null)
        {
            using (SqlConnection lConn = Utils.newConnection())
            using (SqlCommand lComm = command(pSQL, pArgs, lConn))
                lComm.ExecuteNonQuery();
        }

        private static SqlCommand command(string pSQL, object pArgs, SqlConnection pConn)
        {
            SqlCommand lComm = new SqlCommand(pSQL, pConn);
            if (pArgs != null)
            {
                foreach (var lProp in pArgs.GetType().GetProperties())
                    lComm.Parameters.AddWithValue("@" + lProp.Name, lProp.GetValue(pArgs) ?? DBNull.Value);
            }
            pConn.Open();
            return lComm;
        }
    }

    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
    {
    }
}
