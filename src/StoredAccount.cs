/*
 * Holds one remembered account's stored fields and last-use time.
 */
namespace DaldaRia {
    internal sealed class StoredAccount {
        public string Account = "", EmailMasked = "", DeviceToken = "", Session = "";
        public bool Remember;
        public long LastUsed;
    }
}
