using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DaldaRia {
    // O que a faixa e o cabeçalho leem da conta aberta: o resumo, a ficha de um personagem e
    // os pokémon dele. Cada busca tem o seu contador, e um resultado que chega depois de uma
    // troca de conta ou de personagem é descartado.
    internal sealed class AccountData {
        private readonly AccountFlow flow;
        private readonly AuthClient client;
        private int serial;
        private string account = "";
        private int detailSerial;
        private int pokemonSerial;

        public AccountData(AccountFlow flow, AuthClient client) {
            this.flow = flow;
            this.client = client;
            OverviewState = LoadState.Empty;
            Pokemon = new List<PokemonEntry>();
            DetailState = LoadState.Empty;
            PokemonState = LoadState.Empty;
            DetailName = DetailError = PokemonName = PokemonError = "";
        }

        public event Action Changed = delegate { };
        public AccountOverview Overview { get; private set; }
        public LoadState OverviewState { get; private set; }
        public string Account { get { return account; } }

        // A ficha do personagem aberto e o que foi buscado para ele na lista. Trocar de
        // personagem não aproveita a ficha do anterior.
        public CharacterDetail Detail { get; private set; }
        public LoadState DetailState { get; private set; }
        public string DetailName { get; private set; }
        public string DetailError { get; private set; }
        public List<PokemonEntry> Pokemon { get; private set; }
        public LoadState PokemonState { get; private set; }
        public string PokemonName { get; private set; }
        public string PokemonError { get; private set; }
        public bool PokemonTruncated { get; private set; }

        // Passa a seguir outra conta: zera a ficha e os pokémon e busca o resumo da nova.
        public void Follow(string name) {
            name = name ?? "";
            if (string.Equals(name, account, StringComparison.OrdinalIgnoreCase)) return;
            account = name;
            Overview = null;
            // Bumping both counters makes any detail or pokémon load still in flight for the
            // previous account drop its answer.
            detailSerial++;
            Detail = null;
            DetailState = LoadState.Empty;
            DetailName = DetailError = "";
            pokemonSerial++;
            Pokemon = new List<PokemonEntry>();
            PokemonState = LoadState.Empty;
            PokemonName = PokemonError = "";
            PokemonTruncated = false;
            // LoadOverview returns early on an empty account without bumping the counter, so it is
            // bumped here to drop a pending overview.
            if (name.Length == 0) { serial++; OverviewState = LoadState.Empty; Changed(); return; }
            // The task is not awaited; the outcome reaches the screen only through Changed.
            GC.KeepAlive(LoadOverview());
        }

        // Uma falha da chamada vira estado Failed, sem deixar a exceção sair da Task.
        public Task LoadOverview() { return LoadOverviewAsync(); }
        private async Task LoadOverviewAsync() {
            if (account.Length == 0) return;
            serial++;
            int mine = serial; string name = account;
            OverviewState = LoadState.Loading;
            Changed();
            // Callers get the Loading state and Changed before the service call. A newer load
            // started meanwhile makes this one stop before calling.
            await Task.Yield();
            if (mine != serial) return;
            AuthResult value = null;
            try { value = await flow.Call(Named(name), client.Account); }
            catch (Exception) { value = null; }
            // An answer is dropped if a newer load began, the account changed, or the service
            // replied no_account. In those cases the state is left as the newer load set it.
            if (mine != serial || !string.Equals(name, account, StringComparison.OrdinalIgnoreCase) || Crossed(value)) return;
            if (value != null && value.IsOk && value.Overview != null) { Overview = value.Overview; OverviewState = LoadState.Ready; }
            else { Overview = null; OverviewState = LoadState.Failed; }
            Changed();
        }

        // A ficha do personagem pedido. O resultado só é aceito se o pedido ainda é o último
        // e a conta ainda é a mesma.
        public Task LoadDetail(string name) { return LoadDetailAsync(name ?? ""); }
        private async Task LoadDetailAsync(string name) {
            if (account.Length == 0 || name.Length == 0) return;
            detailSerial++;
            int mine = detailSerial; string owner = account;
            // Reloading the same character keeps the old sheet visible while loading. Another name
            // clears it.
            if (name != DetailName) Detail = null;
            DetailName = name;
            DetailError = "";
            DetailState = LoadState.Loading;
            Changed();
            await Task.Yield();
            if (mine != detailSerial) return;
            AuthResult value = null;
            try { value = await flow.Call(Named(owner), delegate(string session) { return client.CharacterDetail(session, name); }); }
            catch (Exception) { value = null; }
            if (mine != detailSerial || !string.Equals(owner, account, StringComparison.OrdinalIgnoreCase) || Crossed(value)) return;
            if (value != null && value.IsOk && value.Detail != null) { Detail = value.Detail; DetailState = LoadState.Ready; }
            else {
                Detail = null;
                DetailState = LoadState.Failed;
                // The generic message covers no answer, an unavailable service or an empty
                // message. Otherwise the service's own text is shown.
                DetailError = value == null || value.IsUnavailable || value.Message.Length == 0 ? "Não foi possível falar com o serviço de contas. Tente de novo em instantes." : value.Message;
            }
            Changed();
        }

        // Pokémon de cada personagem. Vazio na lista quer dizer que a saída veio vazia ou que
        // ainda não chegou: o estado diz qual dos dois. Trocar de personagem descarta a lista
        // do anterior antes da resposta.
        public Task LoadPokemon(string name) { return LoadPokemonAsync(name ?? ""); }
        private async Task LoadPokemonAsync(string name) {
            if (account.Length == 0 || name.Length == 0) return;
            pokemonSerial++;
            int mine = pokemonSerial; string owner = account;
            // The truncated flag belongs to the list, so it is reset together with it.
            if (name != PokemonName) { Pokemon = new List<PokemonEntry>(); PokemonTruncated = false; }
            PokemonName = name;
            PokemonError = "";
            PokemonState = LoadState.Loading;
            Changed();
            await Task.Yield();
            if (mine != pokemonSerial) return;
            AuthResult value = null;
            try { value = await flow.Call(Named(owner), delegate(string session) { return client.CharacterPokemon(session, name); }); }
            catch (Exception) { value = null; }
            if (mine != pokemonSerial || !string.Equals(owner, account, StringComparison.OrdinalIgnoreCase) || Crossed(value)) return;
            if (value != null && value.IsOk) {
                Pokemon = value.Pokemon;
                PokemonTruncated = value.PokemonTruncated;
                PokemonState = LoadState.Ready;
            } else {
                Pokemon = new List<PokemonEntry>();
                PokemonTruncated = false;
                PokemonState = LoadState.Failed;
                PokemonError = value == null || value.IsUnavailable || value.Message.Length == 0 ? "Não foi possível falar com o serviço de contas. Tente de novo em instantes." : value.Message;
            }
            Changed();
        }

        private static bool Crossed(AuthResult result) {
            return result != null && result.IsError("no_account");
        }

        private SignedAccount Named(string name) {
            // This is null when no signed account has that name.
            return flow.Accounts.FirstOrDefault(delegate(SignedAccount item) { return string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase); });
        }

        // O texto de VIP da faixa, vazio enquanto não há resumo carregado.
        public string VipText {
            get {
                // A Stale overview still shows its VIP text. Loading or Failed shows nothing.
                if (Overview == null || (OverviewState != LoadState.Ready && OverviewState != LoadState.Stale)) return "";
                return VipLabel(Overview.VipDays);
            }
        }

        public static string VipLabel(int days) {
            // -1 means VIP with no end. 0 and other negatives give an empty text, 1 gives "1 dia",
            // 5 gives "5 dias".
            if (days == -1) return "VIP sem fim";
            if (days <= 0) return "";
            return days == 1 ? "1 dia" : days + " dias";
        }
    }
}
