/*
 * Holds one character's listed details. Name, Sex and Look start non-null; Lead and Profession
 * start null.
 */
namespace DaldaRia
{
    internal sealed class CharacterInfo
    {
        public string Name="", Sex="";
        public int Level;
        public bool Online;
        public long LastLogin;
        public LeadInfo Lead;
        public ProfessionBrief Profession;
        public Look Look = new Look();
    }
}
