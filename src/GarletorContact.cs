/*
 * Small lookups by id. GarletorContact carries one SdContacts row as SdhReservation.loadContacts
 * fills it. The static helpers each read one name through GarletorCache.LookupValue, with the id
 * bound as @ID and an error text passed along; account names come from
 * GarletorCache.GetAccountName instead.
 */
using System;

namespace BelraBex
{
    /// <summary>
    /// A person in SdContacts.
    /// </summary>
    public class GarletorContact
    {
        public int ContactID { get { return mContactID; } set { mContactID = value; } }
        public string Firstname { get { return mFirstname; } set { mFirstname = value; } }
        public string Lastname { get { return mLastname; } set { mLastname = value; } }
        public string EmailAddress { get { return mEmailAddress; } set { mEmailAddress = value; } }
        public string TelNumberCell { get { return mTelNumberCell; } set { mTelNumberCell = value; } }

        /// <summary>
        /// -1 marks a contact that has no id yet. The strings start empty, so a new contact's name
        /// parts can be joined without null checks.
        /// </summary>
        private int mContactID = -1;
        private string mFirstname = string.Empty;
        private string mLastname = string.Empty;
        private string mEmailAddress = string.Empty;
        private string mTelNumberCell = string.Empty;

        /// <summary>
        /// "Firstname Lastname" of the contact, or an empty string when there is none.
        /// </summary>
        public static string GetNameSurname(int pContactID)
        {
            // ISNULL turns a missing first or last name into an empty string, so the concatenation
            // itself is never NULL. Trim then removes the separating space when one part is empty:
            // Firstname Ann with no Lastname gives "Ann". The contacts table name comes from
            // GetSharedTableName, the same way loadContacts builds its join.
            return Convert.ToString(GarletorCache.LookupValue("SELECT ISNULL(Firstname,'') + ' ' + ISNULL(Lastname,'') FROM " + GarletorCache.GetSharedTableName("SdContacts") +
                " WHERE ContactID=@ID", pContactID, "Could not load the contact name")).Trim();
        }
    }

    public static class GarletorAccount
    {
        public static string GetName(int pAccountID)
        {
            return GarletorCache.GetAccountName(pAccountID);
        }
    }

    public static class GarletorUsers
    {
        /// <summary>
        /// "Username Lastname" of the user, as the day-end list shows who closed it.
        /// </summary>
        public static string getUserFirstLastName(int pUserID)
        {
            // Joins Username, not a first name, to Lastname. ISNULL and Trim behave as in
            // GetNameSurname.
            return Convert.ToString(GarletorCache.LookupValue("SELECT ISNULL(Username,'') + ' ' + ISNULL(Lastname,'') FROM SdUsers WHERE UserID=@ID",
                pUserID, "Could not load the user name")).Trim();
        }
    }

    public static class SdhProducts
    {
        public static string GetProductName(int pProductID)
        {
            // Unlike the name lookups above, there is no ISNULL or Trim here, so the text is
            // whatever Convert.ToString makes of the looked-up value.
            return Convert.ToString(GarletorCache.LookupValue("SELECT Name FROM GarletorProducts WHERE ProductID=@ID", pProductID, "Could not load the product name"));
        }
    }
}
