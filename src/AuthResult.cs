/*
 * Holds the result of an authentication or account call in one mutable object; Kind says how the
 * call ended, strings and lists start empty rather than null, and callers read only the fields
 * they need.
 */
#nullable disable
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;

namespace DaldaRia {
	sealed class AuthResult {
		public AuthKind Kind;
		public string Code = "", Message = "", Field = "";
		public string Session = "", DeviceToken = "", Account = "", EmailMasked = "", Challenge = "";
		public string Reason = "";
		/// <summary>
		/// Nullable so a missing value stays distinct from zero.
		/// </summary>
		public int? Wait, AttemptsLeft;
		public int Limit;
		public CharacterInfo Character;
		public List<CharacterInfo> Characters = new List<CharacterInfo>();
		public string Ticket = "", World = "", Host = "", CharacterName = "";
		public int Port;
		public List<PokemonEntry> Pokemon = new List<PokemonEntry>();
		public AccountOverview Overview;
		public CharacterDetail Detail;
		public bool PokemonTruncated, SignedOut;
		public List<DeviceInfo> Devices = new List<DeviceInfo>();
		public int Removed;
		public List<AccessEvent> Events = new List<AccessEvent>();
		public string Step = "";
		public bool IsOk { get { return Kind == AuthKind.Ok; } }
		public bool IsUnavailable { get { return Kind == AuthKind.Unavailable; } }
		/// <summary>
		/// True only when Kind is Error and Code matches exactly; a matching code under another
		/// kind gives false.
		/// </summary>
		public bool IsError(string code) { return Kind == AuthKind.Error && Code == code; }

		/// <summary>
		/// All fields other than Kind, Code and Message keep their defaults.
		/// </summary>
		public static AuthResult Fail(AuthKind kind, string code, string message) {
			return new AuthResult { Kind = kind, Code = code, Message = message };
		}
	}
}
