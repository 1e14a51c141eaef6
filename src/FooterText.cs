/*
 * Holds every footer headline and detail line as string constants and groups them into arrays: the
 * seven verification phases in order, all headlines, the error headlines and all details.
 * PhaseDetail maps a phase headline to its sub-line, and Details reuses it so those sub-lines are
 * written only once.
 */
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;

namespace DaldaRia
{
    // The footer's status text, the one place each line comes from.
    static class FooterText
    {
        public const string CheckLauncher = "Verificando launcher";
        public const string LauncherCurrent = "Launcher atualizado";
        public const string UpdateLauncher = "Atualizando launcher";
        public const string CheckClient = "Verificando cliente";
        public const string Extract = "Extraindo arquivos";
        public const string UpdateClient = "Atualizando cliente";
        public const string Confirm = "Confirmando integridade";
        public const string Preparing = "Preparando atualização";
        public const string Confirmed = "Integridade confirmada";
        public const string GameOpen = "Jogo aberto";
        public const string InstalledConfirmed = "Versão instalada confirmada";
        public const string Waiting = "A atualização espera os jogos fecharem";

        /// <summary>
        /// Phases lists the verification steps in run order, and both Headlines and Details are
        /// built from it.
        /// </summary>
        public static readonly string[] Phases = {
            CheckLauncher, LauncherCurrent, UpdateLauncher, CheckClient, Extract, UpdateClient, Confirm };
        /// <summary>
        /// CheckFailed and UpdateFailed are consts, so naming them above their declaration is fine.
        /// Static readonly fields, by contrast, initialize in textual order, which is why Phases
        /// must stay above this line.
        /// </summary>
        public static readonly string[] Headlines = Phases.Concat(new[] {
            Preparing, Confirmed, GameOpen, InstalledConfirmed, Waiting, CheckFailed, UpdateFailed }).ToArray();

        // The footer's sub-line while a verification phase runs.
        public static string PhaseDetail(string phase)
        {
            switch (phase)
            {
                case CheckLauncher: return "Comparando a versão local com o servidor";
                case UpdateLauncher: return "Baixando a nova versão do launcher";
                case CheckClient: return "Lendo o manifesto do cliente";
                case Extract: return "Conferindo cada arquivo do pacote baixado";
                // LauncherCurrent, UpdateClient, Confirm and any unlisted text get an empty
                // sub-line.
                default: return "";
            }
        }

        public const string CheckFailed = "Não foi possível verificar a versão instalada";
        public const string UpdateFailed = "Não foi possível atualizar";
        public static readonly string[] ErrorHeadlines = { CheckFailed, UpdateFailed };

        public const string Ready = "Tudo pronto. Escolha um personagem e clique em Jogar para abrir o LanveBex.";
        public const string Playing = "Você pode abrir outra conta enquanto joga. O launcher volta quando os jogos fecharem.";
        public const string GamesOpen = "Você pode abrir outra conta. As atualizações esperam os jogos fecharem.";
        public const string Querying = "Consultando atualizações";
        public const string Installing = "Instalando arquivos verificados";

        /// <summary>
        /// Keeps only the four non-empty phase sub-lines, in phase order, then appends six more
        /// lines. Moving this above Phases would hand Select a null array and throw during type
        /// initialization.
        /// </summary>
        public static readonly string[] Details = Phases.Select(delegate (string phase) { return PhaseDetail(phase); })
            .Where(delegate (string text) { return text.Length > 0; })
            .Concat(new[] { Ready, Playing, GamesOpen, "Há uma atualização pendente. Feche os jogos abertos para atualizar.", Querying, Installing }).ToArray();
    }
}
