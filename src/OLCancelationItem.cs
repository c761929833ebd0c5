namespace ZaldeNix
{
    using global::STCommonData.Context;

    /// <summary>
    /// Plain data item; the reserved fields carry no meaning in this code.
    /// </summary>
    public class OLCancelationItem
    {
        /// <summary>
        /// Gets or sets Title.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets ReservedStr1.
        /// </summary>
        public string ReservedStr1 { get; set; }

        /// <summary>
        /// Gets or sets ReservedStr2.
        /// </summary>
        public string ReservedStr2 { get; set; }

        /// <summary>
        /// Gets or sets Myid.
        /// </summary>
        public int Myid { get; set; }

        /// <summary>
        /// Gets or sets Reserved1.
        /// </summary>
        public int Reserved1 { get; set; }

        /// <summary>
        /// Gets or sets Reserved2.
        /// </summary>
        public int Reserved2 { get; set; }

        /// <summary>
        /// Gets or sets Reserved3.
        /// </summary>
        public int Reserved3 { get; set; }

        /// <summary>
        /// Gets or sets Reserved4.
        /// </summary>
        public int Reserved4 { get; set; }

        /// <summary>
        /// Gets or sets Reserved5.
        /// </summary>
        public int Reserved5 { get; set; }
    }
}
