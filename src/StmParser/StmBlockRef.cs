/*
 * Block references used as jump and call targets. StaticStmBlockRef holds a block that is already
 * known, or null. DynamicStmBlockRef holds a string value and finds the block from its text,
 * reading the named file into scr.Blocks when the key is missing. The optimization passes turn a
 * dynamic reference into a static one once its value is a string constant, so constant targets are
 * found while the script is read. Save writes a bool tag followed by a block id or the value, and
 * Load reads them back.
 */
using ExprParser;
using System;
using System.Collections.Generic;
using System.IO;

namespace StmParser
{
	///<summary>
	///Ссылка на блок (по метке)
	///</summary>
	public abstract class StmBlockRef
	{
		public abstract StmBlock GetBlock(Script scr);
		public abstract StmBlockRef Optimize(Script scr, HashSet<string> nvn, HashSet<string> svn);
		public abstract StmBlockRef FinalOptimize(Script scr, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn);
		public abstract IEnumerable<OptExprWrapper> GetAllExprs();
		public abstract bool IsSame(StmBlockRef r);
		public abstract Action<ExecutingContext> GetCalc();
		public abstract void Save(BinaryWriter bw);

		public static StmBlockRef Load(BinaryReader br, StmBlock[] bls)
		{
			StmBlockRef res;
			if(br.ReadBoolean()) {
				var id = br.ReadInt32();
				// The uint cast also rejects negatives other than -1: id -2 becomes a huge value,
				// and id 5 with one block lies past the end.
				if(id != -1 && (uint)id >= bls.Length) throw new InvalidStmBlIdException(id, bls.Length);
				res = new StaticStmBlockRef(id == -1 ? null : bls[id]);
			} else res = new DynamicStmBlockRef(InputSValue.Load(br), "");
			return res;
		}
	}

	public sealed class StaticStmBlockRef : StmBlockRef
	{
		public StmBlock bl;

		public StaticStmBlockRef(StmBlock bl)
		{
			this.bl = bl;
		}

		public override StmBlock GetBlock(Script scr)
		{
			return bl;
		}

		public override StmBlockRef Optimize(Script scr, HashSet<string> nvn, HashSet<string> svn)
		{
			return this;
		}

		public override StmBlockRef FinalOptimize(Script scr, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
		{
			return this;
		}

		public override IEnumerable<OptExprWrapper> GetAllExprs()
		{
			return new OptExprWrapper[0];
		}

		public override bool IsSame(StmBlockRef r)
		{
			return r is StaticStmBlockRef cast && bl == cast.bl;
		}

		public override Action<ExecutingContext> GetCalc()
		{
			return null;
		}

		public override void Save(BinaryWriter bw)
		{
			bw.Write(true);
			// -1 stands for no block, which Load turns back into a null bl.
			if(bl != null) bl.SaveId(bw);
			else bw.Write(-1);
		}

		public override string ToString()
		{
			return Script.GetRelativePath(bl.scr.main_path, bl.fname) + bl.lbl;
		}
	}

	///<summary>
	///Ссылка, заданная выражением: "#lbl" (в том же файле), "path" (начало файла) или "path#lbl"
	///</summary>
	public sealed class DynamicStmBlockRef : StmBlockRef
	{
		public InputSValue s;
		public string fname;

		public DynamicStmBlockRef(InputSValue s, string fname)
		{
			this.s = s;
			this.fname = fname;
		}

		///<summary>
		///Находит блок по тексту метки, при необходимости читая файл
		///</summary>
		StmBlock Resolve(Script scr, string text)
		{
			StmBlock res;
			// For "lib/other.sac#f", the path part lib/other.sac is joined to fname's directory
			// and made full, and the key is that file plus "#f". "#f" alone keeps fname. Text with
			// no '#' gets the key of the file plus "#", which is the start of that file.
			var i = text.IndexOf('#');
			var path = i == -1 ? text : text.Remove(i);
			var file = path == "" ? fname : Path.GetFullPath(Script.CombinePaths(Path.GetDirectoryName(fname), path));
			var key = file + (i == -1 ? "#" : text.Substring(i));
			if(!scr.Blocks.ContainsKey(key)) scr.ReadFile(this, file);
			if(!scr.Blocks.TryGetValue(key, out res)) throw new LabelNotFoundException(this, text);
			return res;
		}

		public override StmBlock GetBlock(Script scr)
		{
			return Resolve(scr, s.res);
		}

		public StmBlockRef Simplify(Script scr, InputSValue ns)
		{
			StmBlockRef r;
			// An unchanged value returns this same object; a new value that is not constant makes
			// a new reference with the same fname.
			if(ns is SInputSValue) r = new StaticStmBlockRef(Resolve(scr, ns.res));
			else if(ns == s) r = this;
			else r = new DynamicStmBlockRef(ns, fname);
			return r;
		}

		public override StmBlockRef Optimize(Script scr, HashSet<string> nvn, HashSet<string> svn)
		{
			return Simplify(scr, s.Optimize(nvn, svn));
		}

		public override StmBlockRef FinalOptimize(Script scr, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
		{
			return Simplify(scr, s.FinalOptimize(nvn, svn, ovn));
		}

		public override IEnumerable<OptExprWrapper> GetAllExprs()
		{
			return s.GetAllExprs();
		}

		public override bool IsSame(StmBlockRef r)
		{
			return r is DynamicStmBlockRef cast && fname == cast.fname && s.IsSame(cast.s);
		}

		public override Action<ExecutingContext> GetCalc()
		{
			return s.GetCalc();
		}

		public override void Save(BinaryWriter bw)
		{
			// fname is not written, so Load has none to restore.
			bw.Write(false);
			s.Save(bw);
		}

		public override string ToString()
		{
			return s.ToString();
		}
	}
}
