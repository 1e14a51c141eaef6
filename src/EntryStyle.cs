using System.Drawing;

namespace DaldaRia
{
    // The typography of a changelog entry. EntryLayout measures and paints with these same values,
    // so Height and Paint agree.
    sealed class EntryStyle
    {
        // The Novidades article body, in its 640 px column.
        public static readonly EntryStyle Full = new EntryStyle
        {
            Title = Ui.Display(20f),
            Item = Ui.Sans(14f),
            Ink = Ui.Body,
            Dash = 16,
            TitleGap = 8,
            TitleLine = 26,
            ItemsGap = 10,
            ItemLine = 21,
            ItemGap = 6,
        };

        public Font Title { get; private set; }
        public Font Item { get; private set; }
        public Color Ink { get; private set; }
        public int Dash { get; private set; }
        public int TitleGap { get; private set; }
        public int TitleLine { get; private set; }
        public int ItemsGap { get; private set; }
        public int ItemLine { get; private set; }
        public int ItemGap { get; private set; }
    }
}
