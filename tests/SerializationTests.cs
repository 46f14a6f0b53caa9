/*
 * Tests that compiled scripts survive being written out. A precompiled library replaces its
 * deleted sources, and a Serialize and LoadNew round trip keeps both the printed text and the run
 * result. Disallowed or malformed input fails with specific exceptions. The helpers come from
 * StmParserTests through the static using.
 */
using System.IO;
using System.Linq;
using StmParser;
using Xunit;
using static Tests.StmParserTests;

namespace Tests
{
	public class SerializationTests
	{
		[Fact]
		public void PrecompiledLibraryIsUsedInPlaceOfItsSources()
		{
			var dir = NewDir();
			// lib loops on #f until n is 3, then calls util#h, which sets m to 6: the value main
			// checks.
			var lib = Write(dir, "lib.sac", "#f", "n=n+1", "JumpIf n < 3 \"#f\" \"#fe\"", "#fe", "Call \"util.sac#h\"", "Return");
			var util = Write(dir, "util.sac", "#h", "m=n*2", "Return");
			var ep = Ep();
			ep.lib_mode = true;
			var libc = Path.Combine(dir, "libc.sac");
			new Script(lib, ep).SaveLib(libc);
			Assert.StartsWith("!PreComp=", File.ReadAllText(libc));
			// Both sources are deleted, so the run can only use what libc.sac holds.
			File.Delete(util);
			File.Delete(lib);

			var scr = new Script(Write(dir, "main.sac", "n=0", "Call \"libc.sac#f\"", "JumpIf m = 6 \"#ok\" \"#bad\"", OkBad), Ep());
			RunsToOk(scr);
			Assert.Contains(" (file libc.sac)\n", scr.ToString());
			Assert.DoesNotContain("(file lib.sac)", scr.ToString());
		}

		[Theory]
		[InlineData("a=2", "b=a*3+1", "Call \"#sub\"", "JumpIf b = 14 \"#ok\" \"#bad\"", "#sub", "b=b*2", "Return")]
		[InlineData("i=0", "s=\"\"", "#loop", "i=i+1", "s=s+\"x\"", "JumpIf i < 5 \"#loop\" \"#end\"", "#end", "JumpIf s = \"xxxxx\" \"#ok\" \"#bad\"")]
		[InlineData("n=0", "Call \"#count\"", "JumpIf n*10+r = 36 \"#ok\" \"#bad\"", "#count", "n=n+1", "JumpIf n < 3 \"#count\" \"#done\"", "#done", "r=n*2", "Return")]
		[InlineData("m=0", "Call \"lib/other.sac#f\"", "Jump \"lib/other.sac\"")]
		[InlineData("GetKeyTrigger 65 k", "Jump \"#k\"+k", "#k0", "Jump \"#bad\"", "#k1", "GetMousePos x y", "JumpIf x+y = 30 \"#ok\" \"#bad\"")]
		[InlineData("Jump \"lib/keys.sac#f\"", "#k1", "Jump \"#bad\"")]
		public void StreamRoundTripKeepsTextAndResult(params string[] lines)
		{
			var dir = NewDir();
			Write(dir, "lib/other.sac", "JumpIf m = 5 \"#ok\" \"#no\"", "#ok", "Halt", "#no", "Jump \"../main.sac#bad\"",
				"#f", "m=m+1", "JumpIf m < 5 \"#f\" \"#fe\"", "#fe", "Return");
			// keys.sac has its own #k1 that halts, while main's #k1 in the last case goes to #bad,
			// so that run proves the computed label is found in keys.sac.
			Write(dir, "lib/keys.sac", "#f", "GetKeyTrigger 65 k", "Jump \"#k\"+k", "#k1", "Halt", "#k0", "Jump \"../main.sac#bad\"");
			var path = Write(dir, "main.sac", lines.Concat(new[] { OkBad }).ToArray());
			var scr = new Script(path, Ep());
			var ms = new MemoryStream();
			scr.Serialize(ms);
			ms.Position = 0;
			var loaded = Script.LoadNew(path, ms, Ep());
			Assert.Equal(scr.ToString(), loaded.ToString());
			foreach(var s in new[] { scr, loaded }) {
				// Both scripts get the same input after loading: k becomes 1 and the mouse
				// coordinates sum to 30.
				s.SupprIO.ks[65] = 1;
				s.SupprIO.mX = 10;
				s.SupprIO.mY = 20;
				RunsToOk(s);
			}
		}

		[Fact]
		public void SerializationErrors()
		{
			var scr = Load("Halt");
			// Load builds the script without lib_mode, so SaveLib refuses.
			Assert.Throws<CannotSerializeInExecModeException>(() => scr.SaveLib(Path.Combine(NewDir(), "libc.sac")));

			var ms = new MemoryStream();
			scr.Serialize(ms);
			ms.Position = 0;
			Assert.Throws<CannotLoadAddSerializedScript>(() => scr.LoadAdd(scr.read_start_lbl_name, new BinaryReader(ms)));

			// one block whose only statement calls block 5
			ms = new MemoryStream();
			var bw = new BinaryWriter(ms);
			bw.Write(false);
			bw.Write("main.sac");
			bw.Write(false);
			bw.Write(0);
			bw.Write(0);
			bw.Write(0);
			bw.Write(1);
			bw.Write(1);
			bw.Write("main.sac");
			bw.Write(1);
			bw.Write(0);
			bw.Write("");
			bw.Write(1);
			bw.Write(true);
			bw.Write((byte)4);
			bw.Write((byte)0x83);
			bw.Write(5);
			ms.Position = 0;
			// LoadNew must refuse a statement whose block id points past the blocks read.
			Assert.Throws<InvalidStmBlIdException>(() => Script.LoadNew(Path.Combine(NewDir(), "main.sac"), ms, Ep()));

			// a branch read as id -1 (no block) is saved as -1 again, and ends the run
			scr = Load("GetKeyTrigger 65 k", "JumpIf k = 1 \"#ok\" \"#bad\"");
			// ks is never set, so k is 0 and the false branch runs, which now holds no block.
			scr.Blocks.Values.SelectMany(b => b.stms).OfType<OperJumpIf>().Single().CalledBlock2 = new StaticStmBlockRef(null);
			ms = new MemoryStream();
			scr.Serialize(ms);
			ms.Position = 0;
			RunsToOk(Script.LoadNew(scr.read_start_lbl_name, ms, Ep()));
		}
	}
}
