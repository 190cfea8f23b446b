/*
 * Plain holder for one product row, with a backing field per property and no logic. The fields
 * keep the language defaults, so a new instance has 0 ids, null strings and both flags false.
 */
namespace TCPClient.SHDClasses
{
    /// <summary>
    /// One GarletorProducts row.
    /// </summary>
    public class SdhProduct
    {
        public int ProductID { get { return mProductID; } set { mProductID = value; } }
        public int VenueID { get { return mVenueID; } set { mVenueID = value; } }
        public string Name { get { return mName; } set { mName = value; } }
        public string Description { get { return mDescription; } set { mDescription = value; } }
        public int ProductTypeID { get { return mProductTypeID; } set { mProductTypeID = value; } }
        public bool IsActive { get { return mIsActive; } set { mIsActive = value; } }
        public bool IsHidden { get { return mIsHidden; } set { mIsHidden = value; } }

        private int mProductID;
        private int mVenueID;
        private string mName;
        private string mDescription;
        private int mProductTypeID;
        private bool mIsActive;
        private bool mIsHidden;
    }
}
