using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CorelAiLayout;

namespace MiroZa
{
	// Desktop UI translation. English is the master language - the shipped interface is
	// English, and every untranslated string keeps its English, so a missing pack degrades
	// gracefully instead of breaking. A pack is lang\<code>.json mapping English to
	// translation; packs ship alongside the EXE and load on first use.
	internal static class Lang
	{
		// UI dropdown order - English first, then the other languages.
		public static readonly string[][] Names = new string[][]
		{
			new[] { "en", "EN", "English" },
			new[] { "es", "ES", "Español" },
			new[] { "th", "TH", "ไทย" },
			new[] { "fil", "FIL", "Filipino" },
			new[] { "ceb", "CEB", "Bisaya" },
			new[] { "id", "ID", "Bahasa Indonesia" },
			new[] { "vi", "VI", "Tiếng Việt" },
			new[] { "ms", "MS", "Bahasa Melayu" }
		};

		/// <summary>
		/// One table per language code, shared by every thread and filled on first request.
		/// </summary>
		private static readonly Dictionary<string, Dictionary<string, string>> cache = new Dictionary<string, Dictionary<string, string>>();

		public static bool Known(string code)
		{
			foreach (string[] row in Names)
			{
				if (row[0] == code)
				{
					return true;
				}
			}
			return false;
		}

		public static string Dir => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang");

		/// <summary>
		/// A missing or unreadable pack is cached as an empty table, so strings fall back to
		/// English and the file is not read again.
		/// </summary>
		private static Dictionary<string, string> Table(string code)
		{
			lock (cache)
			{
				if (cache.TryGetValue(code, out var table))
				{
					return table;
				}
				table = new Dictionary<string, string>();
				try
				{
					string file = Path.Combine(Dir, code + ".json");
					if (File.Exists(file))
					{
						foreach (KeyValuePair<string, object> item in Json.Obj(Json.Parse(File.ReadAllText(file, Encoding.UTF8))))
						{
							string text = Convert.ToString(item.Value);
							// Empty translations are dropped so they fall back to English instead
							// of blanking a label.
							if (!string.IsNullOrEmpty(text))
							{
								table[item.Key] = text;
							}
						}
					}
				}
				catch
				{
				}
				cache[code] = table;
				return table;
			}
		}

		// Translate one English string; English (and anything untranslated) comes back unchanged.
		public static string T(string en)
		{
			// Null and empty strings are returned as they are, without a lookup.
			if (string.IsNullOrEmpty(en))
			{
				return en;
			}
			string deskLang = Agent.DeskLang;
			// English never touches the disk.
			if (deskLang == "en")
			{
				return en;
			}
			if (!Table(deskLang).TryGetValue(en, out string translated))
			{
				return en;
			}
			return translated;
		}

		// Inline Spanish and Thai for one string; every other language goes through T.
		public static string L(string en, string es, string th)
		{
			// Spanish and Thai come from the arguments, even when a pack exists for that language.
			string deskLang = Agent.DeskLang;
			if (!(deskLang == "es"))
			{
				if (!(deskLang == "th"))
				{
					return T(en);
				}
				return th;
			}
			return es;
		}
	}
}
