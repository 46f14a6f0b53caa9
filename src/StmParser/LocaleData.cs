/*
 * Holds key-to-text pairs from a locale file beside the assembly and formats them with arguments.
 */
using System.Collections.Generic;
using System.IO;

namespace LocaleData
{
	///<summary>
	///Texts of the loaded locale (key=text lines)
	///</summary>
	public static class LocaleData
	{
		static Dictionary<string, string> Texts = new Dictionary<string, string>();

		public static void LoadLocale(string name)
		{
			var path = Path.Combine(Path.GetDirectoryName(new System.Uri(typeof(LocaleData).Assembly.CodeBase).LocalPath), name);
			foreach(var l in File.ReadAllLines(path)) {
				var i = l.IndexOf('=');
				// Splits at the first '='; lines without one or starting with it are skipped, and
				// later keys overwrite earlier ones.
				if(i > 0) Texts[l.Remove(i)] = l.Substring(i + 1);
			}
		}

		public static string GetText(string key, object[] args)
		{
			string res;
			if(Texts.TryGetValue(key, out var f)) res = string.Format(f, args);
			else res = key + " " + string.Join(", ", args);
			return res;
		}
	}
}
