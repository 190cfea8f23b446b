namespace TCPClient.SPMS2CRS
{
    /// <summary>
    /// The outcome of a request: a result, the id it concerns and the message to show.
    /// </summary>
    public struct ResponseStruct
    {
        public bool Result;
        public int ID;
        public string MessageText;
        public string CaptionText;
    }
}
