namespace GardeLor
{
    /// <summary>
    /// One discovered base unit, as listed in MainWindow. Two entries are the same unit when their
    /// IPAddress is the same, which the window's Contains and Array.IndexOf rely on.
    /// </summary>
    public class CyreviaEntry
    {
        public string IPAddress { get; set; }
        public string SerialNumber { get; set; }
        public int BaseChannel { get; set; }
        public bool AlternativeDisco { get; set; }
        public int DiscoveryFlags { get; set; }
        public int TimesFound { get; set; }

        public override bool Equals(object obj)
        {
            CyreviaEntry other = obj as CyreviaEntry;
            return (null != other) && string.Equals(IPAddress, other.IPAddress);
        }

        public override int GetHashCode()
        {
            return (null != IPAddress) ? IPAddress.GetHashCode() : 0;
        }

        public override string ToString()
        {
            return string.Format("{0} SN: {1} BaseChannel: {2} Alt: {3} Flags: {4} Found: {5}",
                IPAddress, SerialNumber, BaseChannel, AlternativeDisco, DiscoveryFlags, TimesFound);
        }
    }
}
