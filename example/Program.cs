using System;
using StmParser;

namespace Example
{
	///<summary>
	///Reads a script file, prints the optimized script and runs it
	///</summary>
	static class Program
	{
		static int Main(string[] args)
		{
			if(args.Length != 1) {
				Console.WriteLine("usage: Example.exe path/to/main.sac");
				return 1;
			}
			// Reading errors take their messages from the parsing locale, so load it before any
			// Script is read.
			StmParser_implementation______.StmParser_implementation______.LoadParsingLocale();

			var ep = new MiscData.ExecParams();
			ep.SetDefaults();
			// off Windows the keyboard and mouse come from the SuppressedIOData stand-in
			ep.SupprIO = Environment.OSVersion.Platform != PlatformID.Win32NT;
			try {
				var scr = new Script(args[0], ep);
				Console.WriteLine(scr.ToString());
				// Set before Execute so the end of the run is reported.
				scr.stoped = () => Console.WriteLine("The script stopped.");
				scr.Execute();
			} catch(Exception e) {
				Console.WriteLine(e.Message);
				return 1;
			}
			return 0;
		}
	}
}
