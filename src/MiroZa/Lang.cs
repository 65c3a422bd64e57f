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
	// <summary>DESKTOP UI TRANSLATION</summary>
	internal static class Lang
	{
		// UI dropdown order - English first, then the other languages.
		public static readonly string[][] Names = new string[8][]
		{
			new string[3] { "en", "EN", "English" },
			new string[3] { "es", "ES", "Español" },
			new string[3] { "th", "TH", "ไทย" },
			new string[3] { "fil", "FIL", "Filipino" },
			new string[3] { "ceb", "CEB", "Bisaya" },
			new string[3] { "id", "ID", "Bahasa Indonesia" },
			new string[3] { "vi", "VI", "Tiếng Việt" },
			new string[3] { "ms", "MS", "Bahasa Melayu" }
		};

		/// <summary>
		/// One table per language code, shared by every thread and filled on first request.
		/// </summary>
		private static readonly Dictionary<string, Dictionary<string, string>> cache = new Dictionary<string, Dictionary<string, string>>();

		public static bool Known(string code)
		{
			foreach (string[] name in Names)
			{
				if (name[0] == code)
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
				if (cache.TryGetValue(code, out var value))
				{
					return value;
				}
				value = new Dictionary<string, string>();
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
								value[item.Key] = text;
							}
						}
					}
				}
				catch
				{
				}
				cache[code] = value;
				return value;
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
			Dictionary<string, string> dictionary = Table(deskLang);
			if (!dictionary.TryGetValue(en, out string value))
			{
				return en;
			}
			return value;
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
