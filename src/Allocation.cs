/*
 * Represents one row of SdAllocations: a product held at a venue for a date range. Save inserts or
 * updates that row, and Delete removes it. Save picks insert or update by whether the ID is
 * positive. For an insert it draws the new ID from GarletorSequence, and it logs an activity only
 * after a successful insert. Each call opens its own connection. Any failure is logged and then
 * rethrown, wrapped with the allocation ID in the message.
 */
using System;
using System.Linq;
using SBase;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json;

namespace BelraBex
{
    public class Allocation
    {
        /// <summary>
        /// Name and Description are only filled when loading. Save and Delete never write them to
        /// SdAllocations.
        /// </summary>
        public int AllocationID { get { return mAllocationID; } set { mAllocationID = value; } }
        public int ProductID { get { return mProductID; } set { mProductID = value; } }
        public string Name { get { return mName; } set { mName = value; } }
        public string Description { get { return mDescription; } set { mDescription = value; } }
        public DateTime FromDate { get { return mFromDate; } set { mFromDate = value; } }
        public DateTime ToDate { get { return mToDate; } set { mToDate = value; } }
        public int VenueID { get { return mVenueID; } set { mVenueID = value; } }

        private int mAllocationID;
        private int mProductID;
        private string mName;
        private string mDescription;
        private DateTime mFromDate;
        private DateTime mToDate;
        private int mVenueID;

        /// <summary>
        /// An ID of -1 marks an allocation not yet stored, so Save takes the insert path. Both
        /// dates start at DateTime's default value, and VenueID is left at 0.
        /// </summary>
        public Allocation()
        {
            mAllocationID = -1;
            mProductID = -1;
            mName = string.Empty;
            mDescription = string.Empty;
            mFromDate = new DateTime();
            mToDate = new DateTime();
        }
      

        public bool Save(int pActiveUserID)
        {
            string strSQL;
            bool success = false;
            bool isNew = false;

            try
            {
                // Any ID of zero or below, including the constructor's -1, is treated as a new
                // row.
                if (mAllocationID <= 0)
                {
                    // The ID is assigned to the object before the insert runs and stays on it. If
                    // the insert then throws, a later Save on the same object takes the update
                    // path.
                    this.mAllocationID = GarletorSequence.GetNextValue("SdAllocations");
                    isNew = true;

                    strSQL = "INSERT INTO SdAllocations ( AllocationID,VenueID,ProductID,FromDate,ToDate) " +
                             "VALUES ( @AllocationID,@VenueID,@ProductID,@FromDate,@ToDate)";
                }
                else
                {
                    strSQL = "UPDATE SdAllocations " +
                             "SET AllocationID=@AllocationID,VenueID=@VenueID,ProductID=@ProductID,FromDate=@FromDate,ToDate=@ToDate " +
                             "WHERE AllocationID=@AllocationID";

                }

                using (SqlConnection conn = Utils.newConnection())
                {
                    using (SqlCommand cmd = new SqlCommand(strSQL, conn))
                    {

                        cmd.Parameters.Add("@AllocationID", SqlDbType.Int).Value = Utils.SQLSetIdParm(mAllocationID);
                        cmd.Parameters.Add("@VenueID", SqlDbType.Int).Value = Utils.SQLSetIdParm(mVenueID);
                        cmd.Parameters.Add("@ProductID", SqlDbType.Int).Value = Utils.SQLSetIdParm(mProductID);
                        cmd.Parameters.Add("@FromDate", SqlDbType.DateTime).Value = Utils.SQLSetDateTimeParm(mFromDate);
                        cmd.Parameters.Add("@ToDate", SqlDbType.DateTime).Value = Utils.SQLSetDateTimeParm(mToDate);
                        conn.Open();
                        // Success means at least one row was affected. An update whose ID has no
                        // matching row returns false rather than throwing.
                        success = (cmd.ExecuteNonQuery() > 0);
                    }
                }

                // Only a new row that was actually inserted writes an activity entry. Updates are
                // not logged.
                if (isNew && success)
                {
                    GarletorActivityLog.AddActivity("User added room(s) to allocated list from " + mFromDate.ToShortDateString() + " to " + mToDate.ToShortDateString(), Enums.ActivityCategory.System, -1, pActiveUserID);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged here, then rethrown with the original as the inner
                // exception.
                Utils.WriteLog(ex, Utils.LogType.Error);
                throw new Exception("Error saving allocation ID " + this.mAllocationID, ex);
            }

            return success;
        }

        public bool Delete(int pActiveUserID)
        {
            string strSQL;

            try
            {
                // Matching on VenueID as well as the ID means an object whose VenueID differs from
                // the stored row deletes nothing and returns false.
                strSQL = "DELETE FROM SdAllocations WHERE AllocationID=@AllocationID AND VenueID=@VenueID";

                using (SqlConnection conn = Utils.newConnection())
                {
                    using (SqlCommand cmd = new SqlCommand(strSQL, conn))
                    {

                        cmd.Parameters.Add("@AllocationID", SqlDbType.Int).Value = Utils.SQLSetIdParm(mAllocationID);
                        cmd.Parameters.Add("@VenueID", SqlDbType.Int).Value = Utils.SQLSetIdParm(mVenueID);

                        conn.Open();
                        return (cmd.ExecuteNonQuery() > 0);
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.WriteLog(ex, Utils.LogType.Error);
                throw new Exception("Error removing allocation ID " + this.mAllocationID, ex);
            }
        }
        
    }
}
