/*
 * Tests reading, optimizing and running scripts. Each test writes its files into a fresh temp
 * directory and reads them with ExecParams whose SupprIO is on, so keys and mouse come from
 * scr.SupprIO. RunsToOk passes only when the stoped callback fires. Scripts built with Load end in
 * OkBad, so reaching #bad ends in an exception instead of a stop. The cases cover folding of calls
 * and jumps, loops, comparisons, computed labels, other files, constants, access checks, and
 * reading and execution errors.
 */
using System;
using System.IO;
using System.Linq;
using StmParser;
using Xunit;

namespace Tests
{
	public class StmParserTests
	{
		// #ok halts; #bad fails in Execute with a key code (0 or 300) known only at run time
		internal const string OkBad = "#ok\nHalt\n#bad\nGetKeyTrigger 65 k\nGetKeyTrigger k*300 t";

		static StmParserTests()
		{
			// Loaded once before any test, because the message test further down needs the locale
			// texts.
			StmParser_implementation______.StmParser_implementation______.LoadParsingLocale();
		}

		internal static string NewDir()
		{
			var res = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(res);
			return res;
		}

		internal static string Write(string dir, string name, params string[] lines)
		{
			var res = Path.Combine(dir, name);
			// Creates subdirectories too, for names such as lib/other.sac.
			Directory.CreateDirectory(Path.GetDirectoryName(res));
			File.WriteAllText(res, string.Join("\n", lines));
			return res;
		}

		internal static MiscData.ExecParams Ep()
		{
			var res = new MiscData.ExecParams();
			res.SetDefaults();
			res.SupprIO = true;
			return res;
		}

		internal static Script Load(params string[] lines)
		{
			return new Script(Write(NewDir(), "main.sac", lines.Concat(new[] { OkBad }).ToArray()), Ep());
		}

		internal static void RunsToOk(Script scr, string entry_point = null)
		{
			var stopped = false;
			scr.stoped = () => stopped = true;
			// Without an entry point the run starts at read_start_lbl_name, which other tests
			// extend with "#label".
			scr.Execute(entry_point ?? scr.read_start_lbl_name);
			Assert.True(stopped);
		}

		[Fact]
		public void CallAndReturnAreFolded()
		{
			// a=2 gives b=7 and the call doubles it to 14; all of this is known while reading, so
			// the printed script keeps no Call or JumpIf.
			var scr = Load("a=2", "b=a*3+1", "Call \"#sub\"", "JumpIf b = 14 \"#ok\" \"#bad\"", "#sub", "b=b*2", "Return");
			RunsToOk(scr);
			var text = scr.ToString();
			Assert.StartsWith(" (file main.sac)\n#\n", text);
			Assert.Contains("#sub\n", text);
			Assert.DoesNotContain("Call", text);
			Assert.DoesNotContain("JumpIf", text);
		}

		[Fact]
		public void LoopRunsUntilItsConditionFails()
		{
			RunsToOk(Load("i=0", "s=\"\"", "#loop", "i=i+1", "s=s+\"x\"", "JumpIf i < 5 \"#loop\" \"#end\"",
				"#end", "JumpIf s = \"xxxxx\" \"#ok\" \"#bad\""));
		}

		[Theory]
		[InlineData("JumpIf x > 2 \"#ok\" \"#bad\"")]
		[InlineData("JumpIf 2 > x \"#bad\" \"#ok\"")]
		[InlineData("JumpIf \"b\"+x > \"a\"+x \"#ok\" \"#bad\"")]
		[InlineData("JumpIf \"B\"+x < \"a\"+x \"#ok\" \"#bad\"")]
		[InlineData("JumpIf \"10\" < \"9\" \"#ok\" \"#bad\"")]
		public void JumpIfComparesNumbersAndStrings(string jump)
		{
			// k comes from input at run time, so x = k+3 (3 here, with ks unset) is unknown while
			// reading and the comparison runs in Execute; "10" < "9" holds because strings compare
			// as text.
			RunsToOk(Load("GetKeyTrigger 65 k", "x=k+3", jump));
		}

		[Fact]
		public void LoopingSubroutineReturnsBeforeTheCallerGoesOn()
		{
			// n counts to 3 inside the called block and r becomes 6, so n*10+r = 36 only if Return
			// waits for the loop to finish.
			RunsToOk(Load("n=0", "Call \"#count\"", "JumpIf n*10+r = 36 \"#ok\" \"#bad\"",
				"#count", "n=n+1", "JumpIf n < 3 \"#count\" \"#done\"", "#done", "r=n*2", "Return"));
		}

		[Fact]
		public void ComputedCallReturnsToItsCaller()
		{
			var scr = Load("GetKeyTrigger 65 k", "Call \"#s\"+k", "GetKeyTrigger r*300 t", "#s0", "r=1", "Return");
			// k is 0, so #s0 sets r = 1 and returns; key code 300 from the statement after the
			// call proves control came back there.
			Assert.EndsWith("300", Assert.Throws<InvalidKeyCodeException>(() => scr.Execute()).Message);
		}

		[Fact]
		public void OtherFilesAreReadWhenReferenced()
		{
			var dir = NewDir();
			Write(dir, "lib/other.sac", "JumpIf m = 5 \"#fine\" \"#wrong\"", "#fine", "Halt", "#wrong", "GetKeyTrigger 65 k", "GetKeyTrigger k*300 t",
				"#f", "m=m+1", "JumpIf m < 5 \"#f\" \"#fe\"", "#fe", "Return");
			// main runs other#f until m is 5, then jumps to the start of other.sac, which halts on
			// m = 5.
			var scr = new Script(Write(dir, "main.sac", "m=0", "Call \"lib/other.sac#f\"", "Jump \"lib/other.sac\""), Ep());
			RunsToOk(scr);
			Assert.Contains(" (file main.sac)", scr.ToString());
			Assert.Contains(" (file lib" + Path.DirectorySeparatorChar + "other.sac)", scr.ToString());

			Write(dir, "bad.sac", "Jump \"missing.sac\"");
			// A constant reference to a missing file already fails in the Script constructor.
			Assert.Throws<RefFileNotFound>(() => new Script(Path.Combine(dir, "bad.sac"), Ep()));
		}

		[Fact]
		public void StatementsAfterAKeptCallMayReadAnotherFile()
		{
			var dir = NewDir();
			Write(dir, "lib/other.sac", "JumpIf n = 3 \"../main.sac#ok\" \"../main.sac#bad\"");
			RunsToOk(new Script(Write(dir, "main.sac", "Call \"#c\"", "Jump \"lib/other.sac\"",
				"#c", "n=n+1", "JumpIf n < 3 \"#c\" \"#d\"", "#d", "Return", OkBad), Ep()));
		}

		[Theory]
		[InlineData(1, "#k1")]
		[InlineData(0, "#k0")]
		public void KeyTriggerPicksTheLabelAtRunTime(byte key, string good)
		{
			var other = good == "#k1" ? "#k0" : "#k1";
			var scr = new Script(Write(NewDir(), "main.sac", "GetKeyTrigger 65 k", "Jump \"#k\"+k", good, "Halt",
				other, "GetKeyTrigger k*300 t"), Ep());
			// ks[65] = 1 makes k equal 1 and picks #k1; 0 picks #k0.
			scr.SupprIO.ks[65] = key;
			RunsToOk(scr);
		}

		[Fact]
		public void MousePositionComesFromSuppressedIO()
		{
			var scr = Load("GetMousePos x y", "JumpIf x+y = 30 \"#ok\" \"#bad\"");
			scr.SupprIO.mX = 10;
			scr.SupprIO.mY = 20;
			RunsToOk(scr);
		}

		[Fact]
		public void InvalidKeyCodesFail()
		{
			// 300 is outside the byte range of key codes, so it fails while reading.
			Assert.Throws<InvalidKeyCodeException>(() => Load("GetKeyTrigger 300 k"));
		}

		[Fact]
		public void ConstantsAreReplacedAndProtected()
		{
			var w = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width;
			// WW is replaced by the primary screen's working area width, so the printed text no
			// longer names it.
			var scr = Load("JumpIf WW = " + w + " \"#ok\" \"#bad\"");
			Assert.DoesNotContain("WW", scr.ToString());
			RunsToOk(scr);
			Assert.Throws<CannotOverrideConstException>(() => Load("WW=5"));
			// after a call: in the block the call continues into
			RunsToOk(Load("Call \"#s\"", "JumpIf WW = " + w + " \"#ok\" \"#bad\"", "#s", "Return"));
			Assert.Throws<CannotOverrideConstException>(() => Load("Call \"#s\"", "WW=5", "#s", "Return"));

			scr = Load("GetKeyTrigger 65 ro");
			// ro is read_only and defined for another file, so the script's own write of ro fails
			// the check. Repeating v with a different second argument conflicts, while an
			// identical init_only definition is accepted.
			scr.AddSngDef("ro", true, null, VarAccessT.read_only, "other.sac");
			Assert.Throws<CannotOverrideReadonlyException>(() => scr.AllCheckSngDef());
			scr.AddSngDef("v", true, null, VarAccessT.write_only, null);
			Assert.Throws<ConflictingVarTypesException>(() => scr.AddSngDef("v", false, null, VarAccessT.write_only, null));
			scr.AddSngDef("n", false, null, VarAccessT.init_only, null);
			scr.AddSngDef("n", false, null, VarAccessT.init_only, null);
		}

		[Theory]
		[InlineData(typeof(DuplicateLabelNameException), "#ok", "Halt")]
		[InlineData(typeof(InsufficientStmParamCount), "Jump")]
		[InlineData(typeof(InsufficientStmParamCount), "JumpIf a = b \"#ok\"")]
		[InlineData(typeof(InvalidCompNameException), "JumpIf a ! b \"#ok\" \"#bad\"")]
		[InlineData(typeof(UnknownOperatorException), "Print 1")]
		[InlineData(typeof(LabelNotFoundException), "Jump \"#nowhere\"")]
		public void ReadingErrorsTakeTheirMessageFromTheLocale(Type type, params string[] lines)
		{
			var ex = Assert.Throws(type, () => Load(lines));
			// The message comes from the locale, not from the exception's type name.
			Assert.DoesNotContain(type.Name, ex.Message);
		}

		[Fact]
		public void ExecutionErrors()
		{
			var scr = Load("Halt");
			Assert.Throws<StmParser.EntryPointNotFoundException>(() => scr.Execute(scr.read_start_lbl_name + "#nowhere"));

			var ep = Ep();
			ep.lib_mode = true;
			scr = new Script(Write(NewDir(), "main.sac", OkBad), ep);
			Assert.Throws<CannotExecInLibModeException>(() => scr.Execute());

			ep = Ep();
			ep.max_block_size = 2;
			// Four statements exceed a max_block_size of 2.
			Assert.Throws<BlockTooBigException>(() => new Script(Write(NewDir(), "main.sac", "a=1", "b=2", "c=3", "Halt"), ep));

			scr = Load("GetKeyTrigger 65 k", "Call \"#r\"+k", "Halt", "#r0", "Call \"#r\"+k");
			// k is 0, so #r0 calls itself without end.
			Assert.Throws<CallStackOverflowException>(() => scr.Execute());
		}

		[Fact]
		public void ExecuteStartsFromTheGivenEntryPoint()
		{
			var scr = Load("Jump \"#bad\"");
			Assert.Throws<InvalidKeyCodeException>(() => scr.Execute());
			// The default entry jumps to #bad and fails; starting at #ok halts.
			RunsToOk(scr, scr.read_start_lbl_name + "#ok");
		}

		[Fact]
		public void MissingLocaleFileThrows()
		{
			Assert.Throws<FileNotFoundException>(() => LocaleData.LocaleData.LoadLocale("#Missing"));
		}
	}
}
