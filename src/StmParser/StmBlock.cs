/*
 * Holds a run of statements with a label, the next block and compiled actions: Seal gathers the
 * statements' actions into calc, EnumrNextStms walks the next chain, and Save and Load write
 * unlabeled next blocks inline and labeled ones as ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StmParser_implementation______;

namespace StmParser
{
	///<summary>
	///Блок операторов: метка, операторы и следующий блок
	///</summary>
	public sealed class StmBlock
	{
		public enum EndT
		{
			leave_prg,
			inconditional_first_stm_cont,
			conditional,
			stay_in_place,
			var_jump
		}

		public string lbl;
		public string fname;
		public StmBlock next;
		public List<StmBase> stms;
		public Script scr;
		public bool StartPos;

		internal Action<ExecutingContext>[] calc;

		public StmBlock(Script scr) : this()
		{
			this.scr = scr;
		}

		public StmBlock()
		{
			lbl = "";
			fname = "";
			stms = new List<StmBase>();
		}

		///<summary>
		///Готовит блок к выполнению
		///</summary>
		public void Seal()
		{
			// Every expression is reset before the statements' actions are gathered; null actions
			// are then dropped.
			foreach(var stm in stms)
				foreach(var e in stm.GetAllExprs()) e.ResetCalc();
			calc = stms.SelectMany(a => a.GetCalc()).Where(a => a != null).ToArray();
		}

		public IEnumerable<StmBlockRef> GetAllFRefs()
		{
			return stms.OfType<IFileRefStm>().SelectMany(a => a.GetRefs());
		}

		public EndT GetBlockChain(StmBlock bl, List<StmBlock> bl_lst, List<StmBase> stm_lst, List<int> ind_lst, bool allow_final_opt)
		{
			EndT res;
			switch(StmParser_implementation______.StmParser_implementation______.GetBlockChain(this, bl, bl_lst, stm_lst, ind_lst, allow_final_opt)) {
				case GBCResT.GBCR_context_halt: res = EndT.leave_prg; break;
				case GBCResT.GBCR_all_loop: res = EndT.stay_in_place; break;
				case GBCResT.GBCR_found_loop: res = EndT.var_jump; break;
				case GBCResT.GBCR_nonconst_context_jump: res = EndT.conditional; break;
				// Any other result counts as unconditional continuation.
				default: res = EndT.inconditional_first_stm_cont; break;
			}
			return res;
		}

		///<summary>
		///Операторы этого блока, затем следующих; null там, где цепочка кончается
		///</summary>
		public IEnumerable<StmBase> EnumrNextStms()
		{
			var seen = new HashSet<StmBlock>();
			for(var b = this; b != null; b = b.next) {
				// On a cycle the walk stops without yielding the final null, so null marks only a
				// chain that reaches a missing next.
				if(!seen.Add(b)) yield break;
				foreach(var s in b.stms) yield return s;
			}
			yield return null;
		}

		#region Сериализация

		public void SaveId(BinaryWriter bw)
		{
			// The id is the position in scr.Blocks.Values, or -1 if the block is not there.
			bw.Write(scr.Blocks.Values.ToList().IndexOf(this));
		}

		public void Save(BinaryWriter bw)
		{
			bw.Write(stms.Count);
			foreach(var s in stms) s.Save(bw);
			foreach(var r in GetAllFRefs().OfType<DynamicStmBlockRef>()) bw.Write(Script.GetRelativePath(scr.main_path, r.fname));
			// Only an unlabeled next is written inline, recursively; a labeled one is written as
			// its id and a missing one as -1, which Load checks for.
			var cont = next != null && next.lbl == "";
			bw.Write(cont);
			if(cont) next.Save(bw);
			else if(next != null) next.SaveId(bw);
			else bw.Write(-1);
		}

		public void Load(BinaryReader br, StmBlock[] bls, Func<string, string> load_path)
		{
			for(int i = 1, _to = br.ReadInt32(); i <= _to; ++i) {
				var stm = StmBase.Load(br, bls);
				stm.bl = this;
				stm.scr = scr;
				stms.Add(stm);
			}
			// Paths are read after the statements because the references exist only once those are
			// loaded; each is resolved through load_path.
			foreach(var r in GetAllFRefs().OfType<DynamicStmBlockRef>()) r.fname = load_path(br.ReadString());
			if(br.ReadBoolean()) {
				next = new StmBlock(scr) { fname = fname };
				next.Load(br, bls, load_path);
			} else {
				var id = br.ReadInt32();
				// An id other than -1 outside 0 to bls.Length minus 1 throws
				// InvalidStmBlIdException.
				if(id != -1) next = id >= 0 && id < bls.Length ? bls[id] : throw new InvalidStmBlIdException(id, bls.Length);
			}
		}

		#endregion

		public override string ToString()
		{
			var res = string.Join("\n", stms.Select(a => a.ToString()));
			if(next != null) res += "\n-> " + (next.lbl == "" ? "\n" + next.ToString() : new StaticStmBlockRef(next).ToString());
			return res;
		}
	}
}
