using System.Data;

namespace SBase
{
    /// <summary>
    /// One named, typed parameter for a command whose SQL is built elsewhere.
    /// </summary>
    public class DBParam
    {
        public string Name { get { return mName; } set { mName = value; } }
        public SqlDbType DBType { get { return mDBType; } set { mDBType = value; } }
        public object Value { get { return mValue; } set { mValue = value; } }

        private string mName;
        private SqlDbType mDBType;
        private object mValue;
    }
}
