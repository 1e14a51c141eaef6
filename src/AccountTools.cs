namespace DaldaRia
{
    internal static class AccountTools
    {
        // The security shortcut reads "Trocar senha", so it opens the password section.
        public const int Recovery = SecurityTab.PasswordSection;
    }
}
