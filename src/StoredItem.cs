/*
 * Holds one stored record in read-only fields exposed through properties: its handle, parent,
 * identity, type, text content and transaction history. Link candidates are found lazily by
 * scanning the content for '#handle@txId#' tokens with a generated regex, and the result is cached
 * on first access. Equality and hashing use the handle alone. The nested TxHistory struct writes
 * and reads its two transaction ids as 'earlier>later', with both ids zero meaning no history.
 */
using static Valsadex.Serializer;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Valsadex

{ /**************************************************************/
	internal partial class StoredItem

	{	private readonly static Regex linkMatcher = GetLinkMatcherRegex();

		/**********************************************************/
		private readonly Handle h;
		private readonly Handle p;
		private readonly Handle t;

		private readonly string i;
		private readonly NoQuotingString c;

		private readonly TxHistory el;
		
		/**********************************************************/
		[Exclude] private Handle[] links;

		/**********************************************************/
		public Handle Handle => h;
		public Handle Parent => p;
		
		public string Identity => i;
		public Handle Type => t;
		public NoQuotingString Content => c;

		public Handle[] LinkCandidates => links ?? (links = ScanForLinks().ToArray());

		/// <summary>
		/// Tokens whose numbers don't fit a uint are skipped rather than failing. For example,
		/// content containing "#12@7#" yields Handle(12, 7).
		/// </summary>
		IEnumerable<Handle> ScanForLinks()
		{ if (!Content.IsNull)
				foreach (Match match in linkMatcher.Matches((string)Content))
					if (UInt32.TryParse(match.Groups["handle"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint handle) &&
						UInt32.TryParse(match.Groups["txId"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint txId))
						yield return new Handle(handle, txId);
		} // ScanForLinks()

		public TxHistory History => el;

		/**********************************************************/
		[GeneratedRegex(@"#(?<handle>\d+)@(?<txId>\d+)#")]
		private static partial Regex GetLinkMatcherRegex ();

		/**********************************************************/
		public StoredItem () {}
		
		internal StoredItem (Handle handle, Handle parent, string identity, Handle type, string content, TxHistory history)
		{ h = handle;
			p = parent;
			i = identity;
			t = type;
			c.Value = content;
			el = history;
		}

		/**********************************************************/
		public override bool Equals (object obj) => obj is StoredItem storedItem && storedItem.Handle.Equals(Handle);

		public override int GetHashCode() => Handle.GetHashCode();
		
		/// <summary>
		/// Parent, Content and History are left out of the text when null or blank, so such an item
		/// prints only Handle, Identity and Type.
		/// </summary>
		public override string ToString () => "{ "+$"\"Handle\": \"{Handle}\"" + (Parent.IsNull ? "" : $", \"Parent\": \"{Parent}\"") +
																					 ", \"Identity\": \""+Identity+"\", "+$"\"Type\": \"{Type}\"" +
																					(String.IsNullOrWhiteSpace(Content) ? "" : $", \"Content\": \"{Content}\"")+
																					(History.IsNull ? "" : $", \"History\": \"{History}\"")+" }";

		/**********************************************************/
		public struct TxHistory : ICustomSerializable

		{ public uint EarlierTxId, LaterTxId;

			public static TxHistory Null => new TxHistory { EarlierTxId = 0, LaterTxId = 0 };

			public bool IsNull => EarlierTxId==0 && LaterTxId==0;

			/**********************************************************/
			public override string ToString() => !IsNull ? $"{EarlierTxId}>{LaterTxId}" : null;

			/// <summary>
			/// Starts from a zeroed struct, which DoParse fills in and returns.
			/// </summary>
			public static TxHistory Parse (string text) => new TxHistory().DoParse(text);

			/// <summary>
			/// Blank text gives the null history; otherwise exactly one '&gt;' is required. For
			/// example, "5&gt;9" gives EarlierTxId 5 and LaterTxId 9, while non-numeric parts throw
			/// from UInt32.Parse.
			/// </summary>
			private TxHistory DoParse (string text)

			{ if (String.IsNullOrWhiteSpace(text))
					EarlierTxId = LaterTxId = 0;
				else
				{ string[] parts = text.Split('>');

					if (parts.Length != 2)
						throw new ArgumentException($"'{text}' is not formatted as a {nameof(StoredItem)}.{nameof(History)}: 'earlierTx>laterTx'");

					EarlierTxId = UInt32.Parse(parts[0]);
					LaterTxId = UInt32.Parse(parts[1]);
				}

				return this;
			} // DoParse()

			string ICustomSerializable.OnSerialize() => ToString();

			/// <summary>
			/// DoParse writes the fields of this instance directly, so its returned copy can be
			/// ignored here.
			/// </summary>
			void ICustomSerializable.OnDeserialize(string serialization) => DoParse(serialization);

		} // StoredItem.TxHistory

	} // StoredItem
	
} // Valsadex
