namespace DaldaRia
{
    // What AccountParser reads from the account service; strings start empty.
    internal sealed class AccountOverview {
        public string Name = "";
        public string EmailMasked = "";
        public bool EmailVerified;
        public long CreatedAt;
        // -1 means VIP without end.
        public int VipDays;
        // Null hides the diamonds card.
        public int? Diamonds;
        // Limit 0 means no limit.
        public int Characters, Limit;
    }
    internal sealed class ProfessionInfo { public string Name = ""; public int Level; public string Rank = ""; public int Percent; }
    internal sealed class ClanInfo { public string Name = ""; public string Rank = ""; }
}
