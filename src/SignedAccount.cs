/*
 * Plain holder of one account's fields; AccountData picks the first entry in flow.Accounts whose
 * Name matches, ignoring case.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

namespace DaldaRia {
    internal sealed class SignedAccount {
        public string Name = "";
        public string EmailMasked = "";
        public string Selected = "";
        public List<CharacterInfo> Characters = new List<CharacterInfo>();
        public int Limit;
        public bool Loaded;
        public bool Offline;
    }
}
