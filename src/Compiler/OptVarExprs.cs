using System;
using System.Collections.Generic;
using System.Linq;

namespace ExprParser
{
	///<summary>
	///A variable by name, before FixVarExprs binds it to a slot
	///</summary>
	public sealed class OptVarExpr : OptOExprBase, IOptSimpleExpr
	{
		string name => (string)key;
		
		public OptVarExpr(string name)
		{
			key = name;
		}
		
		public override IOptExpr FixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no)
		{
			OptExprBase res;
			if (nn.Contains(name))
				res = new OptNVarExpr(sn, Array.IndexOf(nn, name));
			else if (ns.Contains(name))
				res = new OptSVarExpr(ss, Array.IndexOf(ns, name));
			else
				res = new OptOVarExpr(so, Array.IndexOf(no, name));
			return res;
		}
		
		public override IOptExpr ReplaceVar(string vn, OptExprBase oe) => vn == name ? oe : this;
		
		protected override void NumOnly(bool num, List<string> names)
		{
			if (num)
				names.Add(name);
		}
		
		protected override void AddNames(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn)
		{
			(anvn.Contains(name) ? lnvn : asvn.Contains(name) ? lsvn : lovn).Add(name);
		}
		
		public override string ToString(string[] nn, string[] ns, string[] no) => name;
	}
	
	///<summary>
	///A variable bound to a slot of the number values
	///</summary>
	public sealed class OptNVarExpr : OptNExprBase, IOptSimpleExpr
	{
		public OptNVarExpr(double[] n, int slot)
		{
			values = n;
			this.slot = slot;
		}
	}
	
	///<summary>
	///A variable bound to a slot of the string values
	///</summary>
	public sealed class OptSVarExpr : OptSExprBase, IOptSimpleExpr
	{
		public OptSVarExpr(string[] s, int slot)
		{
			values = s;
			this.slot = slot;
		}
	}
	
	///<summary>
	///A variable bound to a slot of the values of unknown type
	///</summary>
	public sealed class OptOVarExpr : OptOExprBase, IOptSimpleExpr
	{
		public OptOVarExpr(object[] o, int slot)
		{
			values = o;
			this.slot = slot;
		}
	}
}
