/*
 * Maps an outfit colour index to an RGB colour by treating the 133 valid indices as a 19-by-7
 * grid: index % 19 picks the hue column and index / 19 picks the shade row. Column 0 is a grey
 * ramp that darkens from white. The other columns get a hue evenly spaced over 18 steps and a
 * saturation/value pair fixed per row, then go through a six-sector HSV-to-RGB conversion.
 */
using System.Drawing;

namespace DaldaRia
{
    /// <summary>
    /// As cores do tingimento de roupa: 19 matizes em 7 tons, com a coluna 0 em tons de cinza.
    /// </summary>
    internal static class OutfitColors
    {
        private const int HueSteps = 19;
        private const int ShadeValues = 7;

        /// <summary>A cor de uma roupa, na ordem do jogo; valores fora da tabela caem na primeira cor.</summary>
        public static Color Get(int index)
        {
            // Any index outside 0 to 132 becomes 0, which is white.
            int color = index >= HueSteps * ShadeValues || index < 0 ? 0 : index;
            float hue;
            float saturation;
            float value;
            if (color % HueSteps != 0)
            {
                // The hue is the column divided by 18, so column 9 gives 0.5 and column 18 gives
                // 1.0, which falls into the last sector.
                hue = (float)((color % HueSteps) / (double)(HueSteps - 1));
                saturation = 1f;
                value = 1f;
                // Rows 4 to 6 keep full saturation and only lower the value.
                switch (color / HueSteps)
                {
                    case 0: saturation = 0.25f; value = 1f; break;
                    case 1: saturation = 0.25f; value = 0.75f; break;
                    case 2: saturation = 0.5f; value = 0.75f; break;
                    case 3: saturation = 0.667f; value = 0.75f; break;
                    case 4: value = 1f; break;
                    case 5: value = 0.75f; break;
                    case 6: value = 0.5f; break;
                }
            }
            else
            {
                hue = 0f;
                saturation = 0f;
                // Row r of the grey column gets value 1 - r/7: row 0 is white (255), and row 3
                // gives 0.571, or 145.
                value = 1f - (color / (float)HueSteps) / ShadeValues;
            }

            if (value == 0f)
            {
                return Color.Transparent;
            }
            if (saturation == 0f)
            {
                int grey = (int)(value * 255f);
                return Color.FromArgb(grey, grey, grey);
            }

            float red;
            float green;
            float blue;
            float low = 1f - saturation;
            float sextant = 6f * hue;
            // Each branch covers one sixth of the hue circle. For example, index 20 is column 1,
            // row 1: hue 1/18, saturation 0.25, value 0.75. That gives red 0.75, blue 0.5625 and
            // green 0.5625 + 0.1875·6·(1/18) = 0.625, which becomes (191, 159, 143).
            if (hue < 1.0 / 6.0)
            {
                red = value;
                blue = value * low;
                green = blue + (value - blue) * 6f * hue;
            }
            else if (hue < 2.0 / 6.0)
            {
                green = value;
                blue = value * low;
                red = green - (value - blue) * (sextant - 1f);
            }
            else if (hue < 3.0 / 6.0)
            {
                green = value;
                red = value * low;
                blue = red + (value - red) * (sextant - 2f);
            }
            else if (hue < 4.0 / 6.0)
            {
                blue = value;
                red = value * low;
                green = blue - (value - red) * (sextant - 3f);
            }
            else if (hue < 5.0 / 6.0)
            {
                blue = value;
                green = value * low;
                red = green + (value - green) * (sextant - 4f);
            }
            else
            {
                red = value;
                green = value * low;
                blue = red - (value - green) * (sextant - 5f);
            }
            // Channels are truncated rather than rounded when scaled to 0 to 255.
            return Color.FromArgb((int)(red * 255f), (int)(green * 255f), (int)(blue * 255f));
        }
    }
}
