namespace DaldaRia
{
    /// <summary>
    /// A roupa de um personagem: o tipo de figura, as quatro cores de tingimento e os adereços.
    /// </summary>
    internal sealed class Look
    {
        // Type 0 means the outfit is unknown. Head to Feet are OutfitColors indices (0..132), and
        // SpriteCache reads only the two low bits of Addons.
        public int Type, Head, Body, Legs, Feet, Addons;

        /// <summary>A roupa inicial de treinador ("m") ou de treinadora ("f").</summary>
        public static Look Starting(string sex)
        {
            // A new instance every call: a Look is mutable and ends up stored in a CharacterInfo.
            // The types are the 8.60 citizen outfits (128 male, 136 female) in the client's usual
            // first colours; the service stays the authority once it answers.
            return new Look { Type = sex == "f" ? 136 : 128, Head = 78, Body = 69, Legs = 58, Feet = 76 };
        }
    }
}
