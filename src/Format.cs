/*
 * Turns raw account values into Portuguese display strings. Timestamps are Unix seconds, converted
 * through Epoch to local time and formatted with fixed day/month/year patterns. Counts use
 * Brazilian digit grouping through Whole, and durations and play time come from integer division.
 */
using System;
using System.Globalization;

namespace DaldaRia
{
    internal static class Format
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly CultureInfo Brazil = new CultureInfo("pt-BR");

        /// <summary>
        /// O último login de um personagem offline, em termos que qualquer pessoa entende. Um personagem online
        /// não tem momento para mostrar.
        /// </summary>
        public static string LastLogin(bool online, long lastLogin, DateTime now)
        {
            if (online)
            {
                return "online";
            }
            // A last login of zero or below means the character never entered.
            if (lastLogin <= 0)
            {
                return "nunca entrou";
            }

            DateTime seen;
            try
            {
                // A value too large for DateTime makes AddSeconds throw an
                // ArgumentOutOfRangeException, which is an ArgumentException; it is shown as
                // today.
                seen = Epoch.AddSeconds(lastLogin).ToLocalTime();
            }
            catch (ArgumentException)
            {
                return "hoje";
            }

            // Calendar dates are compared, not 24-hour spans: a login at 23:00 yesterday seen at
            // 00:30 today gives 1, "ontem". A login in the future gives a negative count and shows
            // as today.
            int days = (now.Date - seen.Date).Days;
            if (days <= 0)
            {
                return "hoje";
            }
            if (days == 1)
            {
                return "ontem";
            }
            // From 2 to 6 days reads "há N dias"; from 7 days on, the date itself is shown.
            return days < 7 ? "há " + days + " dias" : seen.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        public static string Created(long seconds)
        {
            return Local(seconds, "dd/MM/yyyy");
        }

        public static string Moment(long seconds)
        {
            return Local(seconds, "dd/MM/yyyy HH:mm");
        }

        private static string Local(long seconds, string format)
        {
            // Values at or below zero, or above the fixed upper bound, are not converted at all.
            if (seconds <= 0 || seconds > 253402214400L)
            {
                return "sem data";
            }
            try
            {
                return Epoch.AddSeconds(seconds).ToLocalTime().ToString(format, CultureInfo.InvariantCulture);
            }
            catch (ArgumentException)
            {
                return "sem data";
            }
        }

        /// <summary>O tempo de assinatura.</summary>
        public static string Vip(int days)
        {
            // -1 marks a subscription without end; any other value at or below zero is a free
            // account. For example, 1500 gives "VIP, 1.500 dias".
            if (days == -1)
            {
                return "VIP sem fim";
            }
            if (days <= 0)
            {
                return "Gratuita";
            }
            return days == 1 ? "VIP, 1 dia" : "VIP, " + Whole(days) + " dias";
        }

        /// <summary>
        /// Um tempo em minutos e segundos, com as horas à frente a partir de uma hora.
        /// </summary>
        public static string Duration(long milliseconds)
        {
            // Negative times count as zero. For example, 3725000 ms is 3725 s, which gives
            // "1:02:05"; 65000 ms gives "1:05".
            long totalSeconds = Math.Max(0, milliseconds) / 1000;
            if (totalSeconds >= 3600)
            {
                return (totalSeconds / 3600) + ":" + ((totalSeconds / 60) % 60).ToString("00") + ":"
                    + (totalSeconds % 60).ToString("00");
            }
            return (totalSeconds / 60) + ":" + (totalSeconds % 60).ToString("00");
        }

        public static string PlayTime(long seconds)
        {
            // Hours are truncated: 7199 seconds is still "1 hora".
            long hours = Math.Max(0, seconds) / 3600;
            if (hours == 0)
            {
                return "menos de 1 hora";
            }
            return hours == 1 ? "1 hora" : Whole(hours) + " horas";
        }

        /// <summary>
        /// O que o personagem já conheceu do mundo do jogo: espécies distintas e capturas. Sem espécies, só as
        /// capturas aparecem.
        /// </summary>
        public static string Pokedex(int? species, int catches)
        {
            string caught = Count(catches, "captura", "capturas");
            // For example, species 3 and catches 1 give "3 espécies, 1 captura"; with no species
            // value, only "1 captura" is returned.
            return !species.HasValue ? caught : Count(species.Value, "espécie", "espécies") + ", " + caught;
        }

        public static string Whole(long number)
        {
            // The pt-BR group separator is a dot: 12345 becomes "12.345".
            return number.ToString("N0", Brazil);
        }

        private static string Count(long number, string one, string many)
        {
            return Whole(number) + " " + (number == 1 ? one : many);
        }
    }
}
