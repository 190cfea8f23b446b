using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SBase;
using TCPClient.SHDClasses;

namespace BelraBex
{
    /// <summary>
    /// Look-ups the other classes share: the products, the venue the program runs for, and names
    /// by id.
    /// </summary>
    public static class GarletorCache
    {
        #region Properties

        private static GarletorVenueInfo mActiveVenue = new GarletorVenueInfo();
        /// <summary>
        /// The venue the program works for; the program sets it at start.
        /// </summary>
        public static GarletorVenueInfo ActiveVenue
        {
            get { return mActiveVenue; }
            set { mActiveVenue = value; }
        }

        /// <summary>
        /// Every product, read afresh so that a product added since is included.
        /// </summary>
        public static List<SdhProduct> Products
        {
            get
            {
                List<SdhProduct> lProducts = new List<SdhProduct>();
                try
                {
                    using (SqlConnection lConn = Utils.newConnection())
                    {
                        lConn.Open();
                        using (SqlCommand lComm = new SqlCommand("SELECT ProductID,VenueID,Name,Description,ProductTypeID,IsActive,IsHidden FROM GarletorProducts ORDER BY ProductID", lConn))
                        using (SqlDataReader lReader = lComm.ExecuteReader())
                        {
                            while (lReader.Read())
                            {
                                lProducts.Add(new SdhProduct()
                                {
                                    ProductID = Utils.SQLGetId(lReader, 0),
                                    VenueID = Utils.SQLGetId(lReader, 1),
                                    Name = Utils.SQLGetString(lReader, 2),
                                    Description = Utils.SQLGetString(lReader, 3),
                                    ProductTypeID = Utils.SQLGetId(lReader, 4),
                                    IsActive = Convert.ToBoolean(lReader["IsActive"]),
                                    IsHidden = Convert.ToBoolean(lReader["IsHidden"])
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Could not load the products", ex);
                }
                return lProducts;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Accommodation is the product type whose ProductTypeType is 0, as the day-end counts
        /// room charges.
        /// </summary>
        public static bool IsTypeAccommodation(int pProductTypeID)
        {
            return LookupValue("SELECT COUNT(*) FROM GarletorProductTypes WHERE ProductTypeType=0 AND ProductTypeID=@ID", pProductTypeID, "Could not check the product type") is int lCount && lCount > 0;
        }

        /// <summary>
        /// True for amounts that round to zero cents.
        /// </summary>
        public static bool IsZero(decimal pValue)
        {
            return Math.Round(pValue, 2) == 0;
        }

        /// <summary>
        /// Shared tables live in the program's own database, so the name is used as it is.
        /// </summary>
        public static string GetSharedTableName(string pTableName)
        {
            return pTableName;
        }

        public static bool ListIsNullOrEmpty<T>(ICollection<T> pList)
        {
            return pList == null || pList.Count == 0;
        }

        /// <summary>
        /// The account's name, or an empty string when there is none.
        /// </summary>
        public static string GetAccountName(int pAccountID)
        {
            return Convert.ToString(LookupValue("SELECT Name FROM " + GetSharedTableName("SdAccounts") + " WHERE AccountID=@ID", pAccountID, "Could not load the account name")).Trim();
        }

        /// <summary>
        /// The first column of the first row of pSQL with @ID bound to pID; null when no row.
        /// </summary>
        internal static object LookupValue(string pSQL, int pID, string pFailure)
        {
            try
            {
                using (SqlConnection lConn = Utils.newConnection())
                {
                    using (SqlCommand lComm = new SqlCommand(pSQL, lConn))
                    {
                        lComm.Parameters.Add("@ID", SqlDbType.Int).Value = pID;
                        lConn.Open();
                        object lValue = lComm.ExecuteScalar();
                        return (lValue == DBNull.Value) ? null : lValue;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(pFailure, ex);
            }
        }

        #endregion
    }
}
