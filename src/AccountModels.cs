/*
 * Converts parsed response dictionaries from two account endpoints into plain model objects for an
 * account window: one character's detail, a pokemon list, devices and access events. Each
 * AccountParser method takes a Dictionary<string, object> or list and reads every field through
 * Wire, which checks the type, applies a default when the key is absent, and passes text through
 * ServiceText.Clean. Any unexpected shape raises WireException, so a caller gets either a whole
 * model or an exception and never a partial one. The parser also caps collection sizes and clamps
 * numeric ranges before values reach the models.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DaldaRia {
    /// <summary>One badge from the character page.</summary>
    internal sealed class BadgeInfo { public string Key = ""; public string Name = ""; public bool Earned; public long EarnedAt; public long BestMs; }
    /// <summary>
    /// Species and Seen are nullable so that an absent field stays distinct from zero; Catches
    /// falls back to 0 when absent.
    /// </summary>
    internal sealed class PokedexInfo { public int? Species; public int? Seen; public int Catches; }
    internal sealed class LeadInfo { public string Species = ""; public int Looktype; public bool Shiny; }
    internal sealed class ProfessionBrief { public string Name = ""; public int Level; }
    internal sealed class TrailMedal { public int Index; public string Title = ""; public long At; }
    internal sealed class TrailInfo {
        public int Chapters;
        public List<TrailMedal> Medals = new List<TrailMedal>();
    }
    internal sealed class PokemonEntry {
        public string Place = "";
        public string Species = "";
        public string Nick = "";
        public int Looktype;
        public int? Level;
        public int? Stars;
        public int? Happiness;
        public string Gender = "";
        public string HappinessLabel = "";
        public int Boost;
        public string AuraName = "";
        public int AuraIntensity;
        public bool? Shiny;
        public bool? Fainted;
        public List<string> Ribbons = new List<string>();
    }
    /// <summary>
    /// Species and Nick are filled with Wire.TextOrNull, so they are null when the field is absent,
    /// unlike the empty-string defaults on PokemonEntry.
    /// </summary>
    internal sealed class TeamSlot { public string Species; public string Nick; public int Looktype; public int? Level; public int? Stars; public bool? Shiny; public bool? Fainted; }
    internal sealed class CharacterDetail {
        public string Name = "";
        public string Sex = "";
        public int Level;
        public Look Look = new Look();
        public int LevelPercent;
        public int? PresenceHours;
        public int? VipDays;
        public ProfessionInfo Profession;
        public PokedexInfo Pokedex = new PokedexInfo();
        public ClanInfo Clan;
        public List<BadgeInfo> Badges = new List<BadgeInfo>();
        public TrailInfo Trail = new TrailInfo();
        /// <summary>
        /// Holds exactly six positions; Detail writes entry i of the response list into slot i, and
        /// null entries leave that slot null.
        /// </summary>
        public TeamSlot[] Team = new TeamSlot[6];
        public bool Online;
        public long LastLogin;
        public long OnlineTime;
        public long? Experience;
        public long XpToNext;
        public string Town = "";
        /// <summary>
        /// Returns the first filled slot in order, or null when all six are empty; with slot 0 null
        /// and slot 1 filled, slot 1 is returned.
        /// </summary>
        public TeamSlot Lead { get { foreach (var slot in Team) if (slot != null) return slot; return null; } }
    }
    internal sealed class DeviceInfo { public int Id; public bool This; public long ApprovedAt; public long LastUsed; }
    internal sealed class AccessEvent {
        public string Kind = "";
        public long At;
        public string Ip = "";
        public bool This;
        /// <summary>
        /// Starts at 1, and Events also raises any parsed count below 1 to 1.
        /// </summary>
        public int Count = 1;
    }

    /// <summary>Makes every byte that will appear in this window inert plain text.</summary>
    internal static class ServiceText {
        /// <summary>
        /// Returns "" for null or empty input and for max of zero or less; otherwise it drops
        /// characters, trims the rest, and only then measures it against max.
        /// </summary>
        public static string Clean(string text, int max) {
            if (string.IsNullOrEmpty(text) || max <= 0) return "";
            var sb = new StringBuilder(text.Length);
            foreach (char c in text) {
                if (char.IsControl(c)) continue;
                // Line, paragraph and directional marks cannot be allowed to reorder or
                // split a line that is displayed alone above a trusted button.
                if (c == 0x2028 || c == 0x2029 || c == 0x200E || c == 0x200F
                    || (c >= 0x202A && c <= 0x202E) || (c >= 0x2066 && c <= 0x2069)) continue;
                sb.Append(c);
            }
            // Trimming happens after removal, so spaces left exposed by dropped characters are
            // trimmed as well and do not count toward max.
            string value = sb.ToString().Trim();
            if (value.Length <= max) return value;
            int cut = max;
            // Keeps a surrogate pair whole: with max 3 and "ab" followed by an emoji, value[2] is
            // a high surrogate and value[3] a low one, so cut drops to 2 and "ab" is returned, one
            // character under max.
            if (char.IsHighSurrogate(value[cut - 1]) && char.IsLowSurrogate(value[cut])) cut--;
            return value.Substring(0, cut);
        }
    }

    internal sealed class WireException : Exception { public WireException() { } }

    /// <summary>Field readers with explicit types. An attacker controlling the
    /// response must not be able to crash the parser with an unexpected shape, so
    /// every accessor throws WireException on a mismatch instead of casting.</summary>
    internal static class Wire {
        /// <summary>
        /// A missing key and a key holding null both give null, so every reader below treats them
        /// the same way.
        /// </summary>
        private static object Get(Dictionary<string, object> d, string key) { object v; return d.TryGetValue(key, out v) ? v : null; }
        /// <summary>
        /// Accepts int and long as they are, and decimal or double only when integral and below
        /// 9e15 in magnitude: 3.0 gives 3, while 3.5, 1e16 or the string "3" throw.
        /// </summary>
        private static long Whole(object v) {
            if (v is int) return (int)v;
            if (v is long) return (long)v;
            if (v is decimal || v is double) {
                double n = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                if (n == Math.Floor(n) && Math.Abs(n) < 9.0e15) return (long)n;
            }
            throw new WireException();
        }
        /// <summary>
        /// Returns null when the key is absent and throws when the value is anything other than a
        /// dictionary.
        /// </summary>
        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key) { var v = Get(d, key); if (v == null) return null; var r = v as Dictionary<string, object>; if (r == null) throw new WireException(); return r; }
        /// <summary>
        /// Strings and dictionaries are rejected by name because both are enumerable and would
        /// otherwise pass as lists; items are copied into a new list without checking their types.
        /// </summary>
        public static List<object> List(Dictionary<string, object> d, string key) { var v = Get(d, key); if (v == null) return null; if (v is string || v is Dictionary<string, object>) throw new WireException(); var e = v as System.Collections.IEnumerable; if (e == null) throw new WireException(); var result = new List<object>(); foreach (var item in e) result.Add(item); return result; }
        /// <summary>
        /// An absent key reads as 0; callers that need to know the field was absent use LongOrNull.
        /// </summary>
        public static long Long(Dictionary<string, object> d, string key) { var v = Get(d, key); return v == null ? 0 : Whole(v); }
        /// <summary>
        /// The value is read as a long first and then range-checked, so 3000000000 throws rather
        /// than wrapping to a negative int.
        /// </summary>
        public static int Int(Dictionary<string, object> d, string key) { long v = Long(d, key); if (v < int.MinValue || v > int.MaxValue) throw new WireException(); return (int)v; }
        /// <summary>
        /// Gives null only when the field is absent; a value of the wrong type still throws through
        /// Long.
        /// </summary>
        public static long? LongOrNull(Dictionary<string, object> d, string key) { return Get(d, key) == null ? (long?)null : Long(d, key); }
        public static int? IntOrNull(Dictionary<string, object> d, string key) { return Get(d, key) == null ? (int?)null : Int(d, key); }
        /// <summary>
        /// Absent gives false, and only a real bool is accepted: 1 or "true" throws.
        /// </summary>
        public static bool Bool(Dictionary<string, object> d, string key) { var v = Get(d, key); if (v == null) return false; if (!(v is bool)) throw new WireException(); return (bool)v; }
        public static bool? BoolOrNull(Dictionary<string, object> d, string key) { return Get(d, key) == null ? (bool?)null : Bool(d, key); }
        public static string Text(Dictionary<string, object> d, string key, int max) { return TextOrNull(d, key, max) ?? ""; }
        /// <summary>
        /// The returned text is already cleaned and cut to max, so it can be "" even when the field
        /// held only control or directional characters.
        /// </summary>
        public static string TextOrNull(Dictionary<string, object> d, string key, int max) { var v = Get(d, key); if (v == null) return null; if (!(v is string)) throw new WireException(); return ServiceText.Clean((string)v, max); }
    }

    /// <summary>Pure parsing of the two account endpoints, kept free of Windows
    /// forms so a malicious or malformed response can be tested without a UI.</summary>
    internal static class AccountParser {
        /// <summary>
        /// Caps on how many items of each collection the parser keeps; MaximumChapters also bounds
        /// the medal indexes that are accepted.
        /// </summary>
        public const int MaximumDevices = 100;
        public const int MaximumBadges = 8;
        public const int MaximumChapters = 6;
        public const int MaximumPokemon = 500;
        public const int MaximumRibbons = 32;

        /// <summary>
        /// A null look object yields a default Look, and each missing part reads as 0.
        /// </summary>
        public static Look LookOf(Dictionary<string, object> l) {
            var look = new Look();
            if (l == null) return look;
            look.Type = Wire.Int(l, "type");
            look.Head = Wire.Int(l, "head");
            look.Body = Wire.Int(l, "body");
            look.Legs = Wire.Int(l, "legs");
            look.Feet = Wire.Int(l, "feet");
            look.Addons = Wire.Int(l, "addons");
            return look;
        }
        /// <summary>
        /// Diamonds is the only nullable value here; every other missing field falls back to "",
        /// false or 0.
        /// </summary>
        public static AccountOverview Overview(Dictionary<string, object> d) {
            if (d == null) throw new WireException();
            return new AccountOverview {
                Name = Wire.Text(d, "name", 40),
                EmailMasked = Wire.Text(d, "email_masked", 120),
                EmailVerified = Wire.Bool(d, "email_verified"),
                CreatedAt = Wire.Long(d, "created_at"),
                VipDays = Wire.Int(d, "vip_days"),
                Diamonds = Wire.IntOrNull(d, "diamonds"),
                Characters = Wire.Int(d, "characters"),
                Limit = Wire.Int(d, "limit"),
            };
        }
        public static CharacterDetail Detail(Dictionary<string, object> d) {
            if (d == null) throw new WireException();
            // LevelPercent is clamped to 0–99 and XpToNext is raised to at least 0, so a value of
            // 150 shows as 99 and -5 shows as 0.
            var c = new CharacterDetail {
                Name = Wire.Text(d, "name", 20),
                Sex = Wire.Text(d, "sex", 8),
                Level = Wire.Int(d, "level"),
                Look = LookOf(Wire.Obj(d, "look")),
                Online = Wire.Bool(d, "online"),
                LastLogin = Wire.Long(d, "last_login"),
                OnlineTime = Wire.Long(d, "online_time"),
                Experience = Wire.LongOrNull(d, "experience"),
                LevelPercent = Math.Max(0, Math.Min(99, Wire.Int(d, "level_percent"))),
                XpToNext = Math.Max(0, Wire.Long(d, "xp_to_next")),
                Town = Wire.Text(d, "town", 40),
                VipDays = Wire.IntOrNull(d, "vip_days"),
                PresenceHours = Wire.IntOrNull(d, "presence_hours"),
            };
            var trail = Wire.Obj(d, "trail");
            if (trail != null) {
                // Chapters must be set before medals are read because it bounds their indexes;
                // with chapters 3, a medal at index 4 is skipped, and an absent chapters field
                // gives 0, which skips every medal.
                c.Trail.Chapters = Math.Max(0, Math.Min(MaximumChapters, Wire.Int(trail, "chapters")));
                var medals = Wire.List(trail, "medals");
                if (medals != null)
                    foreach (var item in medals) {
                        var m = item as Dictionary<string, object>;
                        // A medal that is not an object fails the whole parse, while a medal with
                        // an out-of-range index is only skipped.
                        if (m == null) throw new WireException();
                        int index = Wire.Int(m, "index");
                        if (index < 1 || index > c.Trail.Chapters) continue;
                        c.Trail.Medals.Add(new TrailMedal { Index = index, Title = Wire.Text(m, "title", 40), At = Wire.Long(m, "at") });
                    }
            }
            var prof = Wire.Obj(d, "profession");
            // Profession and Clan stay null when their objects are absent, while Pokedex keeps its
            // default instance.
            if (prof != null) c.Profession = new ProfessionInfo { Name = Wire.Text(prof, "name", 40), Level = Wire.Int(prof, "level"), Rank = Wire.Text(prof, "rank", 40), Percent = Wire.Int(prof, "percent") };
            var dex = Wire.Obj(d, "pokedex");
            if (dex != null) c.Pokedex = new PokedexInfo { Species = Wire.IntOrNull(dex, "species"), Seen = Wire.IntOrNull(dex, "seen"), Catches = Wire.Int(dex, "catches") };
            var clan = Wire.Obj(d, "clan");
            if (clan != null) c.Clan = new ClanInfo { Name = Wire.Text(clan, "name", 20), Rank = Wire.Text(clan, "rank", 40) };
            var badges = Wire.List(d, "badges");
            if (badges != null)
                foreach (var item in badges) {
                    // Stops at the eighth badge, so later items are never read or type-checked.
                    if (c.Badges.Count == MaximumBadges) break;
                    var b = item as Dictionary<string, object>;
                    if (b == null) throw new WireException();
                    c.Badges.Add(new BadgeInfo {
                        Key = Wire.Text(b, "key", 40), Name = Wire.Text(b, "name", 20),
                        Earned = Wire.Bool(b, "earned"), EarnedAt = Math.Max(0, Wire.Long(b, "earned_at")),
                        BestMs = Math.Max(0, Wire.Long(b, "best_ms"))
                    });
                }
            var team = Wire.List(d, "team");
            // Reads at most six positions; extra entries are ignored, and a null entry is skipped
            // so the entries after it keep their positions.
            for (int i = 0; team != null && i < team.Count && i < c.Team.Length; i++) {
                if (team[i] == null) continue;
                var s = team[i] as Dictionary<string, object>;
                if (s == null) throw new WireException();
                c.Team[i] = new TeamSlot {
                    Species = Wire.TextOrNull(s, "species", 40), Looktype = Wire.Int(s, "looktype"),
                    Level = Wire.IntOrNull(s, "level"), Nick = Wire.TextOrNull(s, "nick", 40),
                    Shiny = Wire.BoolOrNull(s, "shiny"), Stars = Wire.IntOrNull(s, "stars"),
                    Fainted = Wire.BoolOrNull(s, "fainted")
                };
            }
            return c;
        }
        /// <summary>
        /// Returns null for a null object and also when looktype is 0, negative or absent.
        /// </summary>
        public static LeadInfo Lead(Dictionary<string, object> d) {
            if (d == null) return null;
            var l = new LeadInfo { Species = Wire.Text(d, "species", 40), Looktype = Wire.Int(d, "looktype"), Shiny = Wire.Bool(d, "shiny") };
            return l.Looktype <= 0 ? null : l;
        }
        /// <summary>
        /// A profession whose name is empty after cleaning counts as no profession and gives null.
        /// </summary>
        public static ProfessionBrief Brief(Dictionary<string, object> d) {
            if (d == null) return null;
            var p = new ProfessionBrief { Name = Wire.Text(d, "name", 40), Level = Wire.Int(d, "level") };
            return p.Name.Length == 0 ? null : p;
        }
        public static List<PokemonEntry> Pokemon(List<object> list) {
            var result = new List<PokemonEntry>();
            if (list == null) return result;
            foreach (var item in list) {
                // Keeps at most 500 entries; items after that are not checked.
                if (result.Count == MaximumPokemon) break;
                var d = item as Dictionary<string, object>;
                if (d == null) throw new WireException();
                string place = Wire.Text(d, "place", 16);
                // Any place other than the three known values fails the whole parse rather than
                // dropping that one entry.
                if (place != "team" && place != "daycare" && place != "depot") throw new WireException();
                // Clean cuts the text to one character before the test, so "male" and "female"
                // become "m" and "f" and are accepted, while any other value becomes "".
                string gender = Wire.Text(d, "gender", 1);
                var p = new PokemonEntry {
                    Place = place, Species = Wire.Text(d, "species", 40), Nick = Wire.Text(d, "nick", 40),
                    Gender = gender == "m" || gender == "f" ? gender : "",
                    HappinessLabel = Wire.Text(d, "happiness_label", 20),
                    Looktype = Math.Max(0, Wire.Int(d, "looktype")),
                    Boost = Math.Max(0, Wire.Int(d, "boost")),
                    Level = Wire.IntOrNull(d, "level"), Stars = Wire.IntOrNull(d, "stars"),
                    Happiness = Wire.IntOrNull(d, "happiness"), Shiny = Wire.BoolOrNull(d, "shiny"),
                    Fainted = Wire.BoolOrNull(d, "fainted")
                };
                // A present star count is clamped to 0–5, and an absent one stays null.
                if (p.Stars != null) p.Stars = Math.Max(0, Math.Min(5, p.Stars.Value));
                var aura = Wire.Obj(d, "aura");
                if (aura != null) {
                    p.AuraName = Wire.Text(aura, "name", 60);
                    // Aura intensity is clamped to 0–100, and when the aura object is absent the
                    // name stays "" and the intensity 0.
                    p.AuraIntensity = Math.Max(0, Math.Min(100, Wire.Int(aura, "intensity")));
                }
                var ribbons = Wire.List(d, "ribbons");
                if (ribbons != null)
                    foreach (var ribbon in ribbons) {
                        var text = ribbon as string;
                        if (text == null) throw new WireException();
                        // Every ribbon is type-checked, even past the cap, but only the first 32
                        // are kept, each cut to 40 characters.
                        if (p.Ribbons.Count < MaximumRibbons) p.Ribbons.Add(ServiceText.Clean(text, 40));
                    }
                result.Add(p);
            }
            return result;
        }
        public static List<DeviceInfo> Devices(Dictionary<string, object> d) {
            var list = Wire.List(d, "devices");
            // A missing or non-list devices field would silently render as "no
            // devices" and, worse, "signed out on all computers" — a dangerous
            // misreading of a corrupt response.
            if (list == null) throw new WireException();
            var result = new List<DeviceInfo>();
            foreach (var item in list) {
                // Stops at 100 devices; items beyond that are not checked.
                if (result.Count == MaximumDevices) break;
                var it = item as Dictionary<string, object>;
                // A device must be an object whose id is present, non-null and positive; any item
                // that breaks this fails the whole list rather than being skipped.
                if (it == null || !it.ContainsKey("id") || it["id"] == null) throw new WireException();
                int id = Wire.Int(it, "id");
                if (id <= 0) throw new WireException();
                result.Add(new DeviceInfo {
                    Id = id,
                    This = Wire.Bool(it, "this"),
                    ApprovedAt = Wire.Long(it, "approved_at"),
                    LastUsed = Wire.Long(it, "last_used")
                });
            }
            return result;
        }
        public static List<AccessEvent> Events(Dictionary<string, object> d) {
            var list = Wire.List(d, "events");
            // Like devices, a missing events list is an error rather than an empty list.
            if (list == null) throw new WireException();
            var result = new List<AccessEvent>();
            foreach (var item in list) {
                var it = item as Dictionary<string, object>;
                if (it == null) throw new WireException();
                result.Add(new AccessEvent {
                    Kind = Wire.Text(it, "kind", 40),
                    At = Wire.Long(it, "at"),
                    Ip = Wire.Text(it, "ip", 40),
                    This = Wire.Bool(it, "this"),
                    Count = Math.Max(1, Wire.Int(it, "count"))
                });
            }
            return result;
        }
    }
}
