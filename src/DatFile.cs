/*
 * Parses a binary thing-definition file into per-creature records of sprite-grid dimensions and
 * sprite ids. Parse reads a signature and four little-endian 16-bit counts, then walks every
 * record of all four kinds in order through ReadThing. Records have variable length, so kind 1 can
 * only be reached by reading through kind 0, and only kind 1 records are stored. Reader
 * bounds-checks every read and throws FormatException; Parse turns that into null, and does the
 * same when bytes remain after the last record.
 */
using System;

namespace DaldaRia
{
    /// <summary>
    /// Uma ficha do tibia.dat: as dimensões de cada coisa (width, height, layers, padrões e fases) e a lista
    /// de imagens na ordem em que o cliente as indexa.
    /// </summary>
    internal sealed class ThingInfo
    {
        public int Width;
        public int Height;
        public int Layers;
        public int PatternX;
        public int PatternY;
        public int PatternZ;
        public int Phases;
        public uint[] Sprites;

        /// <summary>O índice de uma imagem dentro de <see cref="Sprites"/>, na ordem do cliente.</summary>
        public int Index(int phase, int z, int y, int x, int l, int h, int w)
        {
            // Row-major with w varying fastest, then h, l, x, y, z and phase. For example, with
            // Width 2, Height 2, Layers 1 and PatternX 4, Index(0,0,0,1,0,1,0) =
            // (((1·1+0)·2+1)·2+0) = 6. There are no range checks, so each argument must be below
            // its dimension.
            return (((((phase * PatternZ + z) * PatternY + y) * PatternX + x) * Layers + l) * Height + h) * Width
                + w;
        }
    }

    /// <summary>
    /// O tibia.dat do cliente. Serve para desenhar as roupas dos personagens: só as fichas de criaturas são
    /// guardadas, as demais são lidas e puladas.
    /// </summary>
    internal sealed class DatFile
    {
        private const int MaxSprites = 4096;
        private const int MaxDimension = 64;
        /// <summary>
        /// Indexed directly by creature id; slot 0 is never filled, which is why the array has one
        /// more slot than the count.
        /// </summary>
        private ThingInfo[] creatures;

        public int CreatureCount { get { return creatures.Length - 1; } }

        /// <summary>A ficha de uma criatura, ou nulo quando o id ficou fora do que o arquivo trouxe.</summary>
        public ThingInfo Creature(int id)
        {
            // Ids of zero, below zero or beyond the last record all give null.
            return id >= 1 && id < creatures.Length ? creatures[id] : null;
        }

        public static DatFile Parse(byte[] data)
        {
            try
            {
                Reader reader = new Reader(data);
                // The signature is read and discarded.
                reader.U32(); // Assinatura, ignorada.
                int[] counts = new int[4];
                for (int index = 0; index < 4; index++)
                {
                    counts[index] = reader.U16();
                }

                DatFile result = new DatFile();
                result.creatures = new ThingInfo[counts[1] + 1];
                for (int kind = 0; kind < 4; kind++)
                {
                    // Kind 0 ids start at 100 and the others at 1, so a kind 0 count below 100
                    // reads no records of that kind.
                    for (int id = (kind == 0 ? 100 : 1); id <= counts[kind]; id++)
                    {
                        ThingInfo thing = ReadThing(reader, kind == 1);
                        if (kind == 1)
                        {
                            result.creatures[id] = thing;
                        }
                    }
                }
                // A file with bytes left over counts as malformed, just like one that ends too
                // early.
                return reader.AtEnd ? result : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static ThingInfo ReadThing(Reader reader, bool keep)
        {
            // A record may list at most 255 property codes before the 0xFF terminator; more than
            // that is treated as corrupt.
            for (int property = 0; ; property++)
            {
                if (property >= 255)
                {
                    throw new FormatException();
                }
                int code = reader.U8();
                if (code == 0xFF)
                {
                    break;
                }
                // The listed codes carry payloads that are read and thrown away, and any other
                // code has none. Code 0x21 is the only variable one: three 16-bit values, a 16-bit
                // length and that many bytes, then two more 16-bit values.
                switch (code)
                {
                    case 0x00: case 0x08: case 0x09: case 0x19: case 0x1C: case 0x1D: case 0x20:
                        reader.U16();
                        break;
                    case 0x15:
                        reader.U16();
                        reader.U16();
                        break;
                    case 0x18:
                        reader.Skip(4);
                        break;
                    case 0x21:
                        reader.U16();
                        reader.U16();
                        reader.U16();
                        reader.Skip(reader.U16());
                        reader.U16();
                        reader.U16();
                        break;
                }
            }

            ThingInfo info = new ThingInfo();
            info.Width = reader.U8();
            info.Height = reader.U8();
            // An extra byte follows only when the width or height is above 1; it is skipped.
            if (info.Width > 1 || info.Height > 1)
            {
                reader.U8();
            }
            info.Layers = reader.U8();
            info.PatternX = reader.U8();
            info.PatternY = reader.U8();
            info.PatternZ = reader.U8();
            info.Phases = reader.U8();

            // Each dimension must be between 1 and 64. Phases is only checked to be at least 1,
            // since a single byte caps it at 255.
            int[] dimensions = { info.Width, info.Height, info.Layers, info.PatternX, info.PatternY, info.PatternZ };
            foreach (int item in dimensions)
            {
                if (item < 1 || item > MaxDimension)
                {
                    throw new FormatException();
                }
            }
            if (info.Phases < 1)
            {
                throw new FormatException();
            }
            // The product is taken in long so it cannot overflow before the check. For example,
            // 2·2·1·4·1·1·3 = 48 sprites, well under the 4096 cap.
            long count = (long)info.Width * info.Height * info.Layers * info.PatternX * info.PatternY * info.PatternZ
                * info.Phases;
            if (count > MaxSprites)
            {
                throw new FormatException();
            }
            if (!keep)
            {
                // Records that are not kept still use 4 bytes per sprite id, which are skipped.
                reader.Skip(count * 4);
                return null;
            }

            info.Sprites = new uint[count];
            for (int index = 0; index < count; index++)
            {
                info.Sprites[index] = reader.U32();
            }
            return info;
        }

        private sealed class Reader
        {
            private readonly byte[] data;
            private int position;

            public Reader(byte[] data) { this.data = data; }
            public bool AtEnd { get { return position == data.Length; } }

            public int U8()
            {
                if (position >= data.Length)
                {
                    throw new FormatException();
                }
                return data[position++];
            }

            public int U16()
            {
                if (position + 2 > data.Length)
                {
                    throw new FormatException();
                }
                // Little-endian: the first byte is the low one.
                int value = data[position] | (data[position + 1] << 8);
                position += 2;
                return value;
            }

            public uint U32()
            {
                if (position + 4 > data.Length)
                {
                    throw new FormatException();
                }
                // Shifting the fourth byte left by 24 may give a negative int, but the cast to
                // uint keeps the same bits.
                uint value = (uint)(data[position] | (data[position + 1] << 8) | (data[position + 2] << 16)
                    | (data[position + 3] << 24));
                position += 4;
                return value;
            }

            public void Skip(long count)
            {
                // The sum is computed in long, so a huge count cannot wrap around; after the check
                // the cast to int fits within the array length.
                if (count < 0 || position + count > data.Length)
                {
                    throw new FormatException();
                }
                position += (int)count;
            }
        }
    }
}
