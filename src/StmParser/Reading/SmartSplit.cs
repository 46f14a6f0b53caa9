using System.Collections.Generic;

namespace StmParser
{
	public static class SmartSplitExt
	{
		///<summary>
		///Splits on sep, keeping "quoted text" and (bracketed) groups whole; count > 0 gives at most count parts, -1 no limit
		///</summary>
		public static string[] SmartSplit(this string s, string sep, int count)
		{
			var res = new List<string>();
			var quoted = false;
			int depth = 0, start = 0;
			for(int i = 0; i < s.Length; ++i) {
				var c = s[i];
				if(c == '"') quoted = !quoted;
				else if(quoted) continue;
				else if(c == '(') ++depth;
				else if(c == ')') --depth;
				else if(depth == 0 && res.Count != count - 1 && string.CompareOrdinal(s, i, sep, 0, sep.Length) == 0) {
					res.Add(s.Substring(start, i - start));
					start = i + sep.Length;
					i = start - 1;
				}
			}
			res.Add(s.Substring(start));
			return res.ToArray();
		}
	}
}
