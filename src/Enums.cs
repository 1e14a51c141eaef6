/*
 * Declares the launcher's shared enumerations and one interface, IEntry. StepOutcome lists every
 * result UpdateSteps raises through its Outcome event: Working when a pass starts, then Synced,
 * Replaced or Failed, or the look results Looking, GameOpen, Pending and LookFailed. IEntry
 * describes an editable text value with a settable Invalid flag, a read-only Secret flag and a
 * Clear method.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DaldaRia
{
    /// <summary>
    /// Every member in these enums has an explicit value counting up from zero, so casting an int
    /// in that range gives back the matching member.
    /// </summary>
    internal enum AccountScreen
    {
        Login = 0,
        Register = 1,
        Code = 2,
        Recovery = 3,
        RecoveryCode = 4,
        Characters = 5,
        CreateCharacter = 6,
        Ready = 7,
    }

    internal enum Align
    {
        Left = 0,
        Spread = 1,
        Center = 2,
    }

    internal enum Area
    {
        Inicio = 0,
        Novidades = 1,
        MinhaConta = 2,
        Verificacao = 3,
    }

    internal enum AuthKind
    {
        Ok = 0,
        Verify = 1,
        Sent = 2,
        Error = 3,
        Unavailable = 4,
    }

    internal enum CardKind
    {
        Character = 0,
        Create = 1,
        Choice = 2,
    }

    internal enum EmailStep
    {
        Form = 0,
        Current = 1,
        New = 2,
        Done = 3,
    }

    internal enum Glyph
    {
        Arrow = 0,
        Refresh = 1,
        None = 2,
    }

    internal interface IEntry
    {
        string Text { get; set; }
        bool Invalid { get; set; }
        /// <summary>
        /// Secret has only a getter, so each implementer decides it; callers can set Text and
        /// Invalid but not Secret.
        /// </summary>
        bool Secret { get; }
        void Clear();
    }

    internal enum Icon
    {
        Home = 0,
        News = 1,
        Account = 2,
        Shield = 3,
        Chevron = 4,
        AddAccount = 5,
        Logout = 6,
        Trash = 7,
        Check = 8,
        Crown = 9,
        Calendar = 10,
        Lock = 11,
        Mail = 12,
        Grid = 13,
        People = 14,
        Diamond = 15,
        Pokedex = 16,
        Flag = 17,
        Hammer = 18,
        Alert = 19,
        Info = 20,
        Sparkle = 21,
        Monitor = 22,
        Login = 23,
        Key = 24,
        Clock = 25,
        Battery = 26,
    }

    internal enum LoadState
    {
        Loading = 0,
        Ready = 1,
        Failed = 2,
        Empty = 3,
        Stale = 4,
    }

    internal enum MenuAction
    {
        AddAccount = 0,
        MyAccount = 1,
        Leave = 2,
        Forget = 3,
    }

    internal enum PlayMode
    {
        Waiting = 0,
        Unavailable = 1,
        Ready = 2,
        Launching = 3,
    }

    /// <summary>
    /// Looking is followed by one of GameOpen, Pending or LookFailed, unless the look starts a new
    /// pass that reports its own outcomes instead.
    /// </summary>
    internal enum StepOutcome
    {
        Working = 0,
        Looking = 1,
        Replaced = 2,
        Synced = 3,
        GameOpen = 4,
        Pending = 5,
        LookFailed = 6,
        Failed = 7,
    }

    internal enum StepState
    {
        Pending = 0,
        Active = 1,
        Done = 2,
        Failed = 3,
    }
}
