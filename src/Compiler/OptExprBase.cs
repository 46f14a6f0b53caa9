/*
 * Builds, rewrites, evaluates and serializes expression trees. A node is either an operator over
 * positive and negative operand arrays, or a leaf that holds a literal in key or a slot of a
 * shared value array. Make picks the node class from the operator and the operand types, and the
 * rewrites rebuild a node through Map only when an operand changed. Optimize folds literals
 * bottom-up. GetCalc yields post-order actions that store each node's result in val, so a parent
 * always reads operands that are already computed.
 */
using ExprParser_implementation______;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ExprParser
{
	///<summary>
	///A node of an expression tree: a literal, a variable, or an operator over its positive operands
	///(added, multiplied, base and exponent) and negative ones (subtracted, divisors)
	///</summary>
	public abstract class OptExprBase : IOptExpr
	{
		internal static readonly OptExprBase[] none = new OptExprBase[0];
		/// <summary>
		/// The order here defines Kind: 0 is number, 1 is string and 2 is object. Kind picks among
		/// the name arrays nn, ns and no, and it forms the Save tags.
		/// </summary>
		static readonly Type[] kinds = { typeof(double), typeof(string), typeof(object) };
		
		protected ArithOp op;
		protected OptExprBase[] pos = none, neg = none;
		///<summary>A literal's value or a named variable's name</summary>
		protected object key;
		///<summary>A bound variable's value array and index in it</summary>
		protected Array values;
		protected int slot = -1;
		///<summary>The last result (a literal's value)</summary>
		protected object val;
		
		public abstract Type GetResType();
		
		internal abstract OptExprWrapper Wrap();
		
		int Kind => Array.IndexOf(kinds, GetResType());
		
		///<summary>An operator node of the class its result type needs</summary>
		internal static OptExprBase Make(ArithOp op, OptExprBase[] pos, OptExprBase[] neg)
		{
			OptExprBase res;
			var types = pos.Concat(neg).Select(a => a.GetResType()).ToList();
			// Multiply and power always make number nodes. A plus becomes a string join if any
			// operand is a string, a number sum if it subtracts or all its operands are numbers,
			// and an object plus otherwise, so x-y is a number sum even when x is untyped.
			if (op == ArithOp.mlt)
				res = new OptMltExpr();
			else if (op == ArithOp.pow)
				res = new OptPowExpr();
			else if (types.Contains(typeof(string)))
				res = new OptSPlusExpr();
			else if (neg.Length > 0 || types.All(t => t == typeof(double)))
				res = new OptNPlusExpr();
			else
				res = new OptOPlusExpr();
			res.op = op;
			res.pos = pos;
			res.neg = neg;
			return res;
		}
		
		static OptExprBase Lit(object v)
		{
			OptExprBase res;
			if (v == null)
				res = new OptNullLiteralExpr();
			else if (v is string s)
				res = new OptSLiteralExpr(s);
			else
				res = new OptNLiteralExpr((double)v);
			return res;
		}
		
		public IEnumerable<OptExprBase> GetPositive() => pos;
		
		public IEnumerable<OptExprBase> GetNegative() => neg;
		
		///<summary>The same node over f's results for the operands (this when they are the same)</summary>
		OptExprBase Map(Func<OptExprBase, IOptExpr> f)
		{
			OptExprBase res;
			var p = pos.Select(a => (OptExprBase)f(a)).ToArray();
			var n = neg.Select(a => (OptExprBase)f(a)).ToArray();
			// The arrays are compared by element reference, so when f changes no operand the node
			// itself comes back and callers can see that nothing changed by identity.
			if (p.SequenceEqual(pos) && n.SequenceEqual(neg))
				res = this;
			else
				res = Make(op, p, n);
			return res;
		}
		
		#region Variables
		
		public virtual IOptExpr FixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no) =>
			Map(a => a.FixVarExprs(sn, ss, so, nn, ns, no));
		
		public IOptExpr FinalFixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no) =>
			FixVarExprs(sn, ss, so, nn, ns, no);
		
		public IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no)
		{
			IOptExpr res;
			// A bound variable turns back into a named one, with its name read from the name array
			// of its kind at its slot; for example, a string variable at slot 2 gets ns[2].
			if (slot >= 0)
				res = new OptVarExpr(new[] { nn, ns, no }[Kind][slot]);
			else
				res = Map(a => a.UnFixVarExprs(nn, ns, no));
			return res;
		}
		
		public virtual IOptExpr ReplaceVar(string vn, OptExprBase oe) => Map(a => a.ReplaceVar(vn, oe));
		
		public void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn,
			HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn,
			HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn,
			bool CB_N, bool CB_S, Dictionary<string, ExprContextArea> NumChecks, Dictionary<string, ExprContextArea> StrChecks)
		{
			// names used where only a number fits become numbers before any is listed: one slot kind a name
			var num = new List<string>();
			// The root counts as a number-only place when CB_S is false. A name found in such a
			// place throws if it is already a string; if it is new to anvn, it also leaves aovn
			// and gets a null NumChecks entry.
			NumOnly(!CB_S, num);
			foreach (var vn in num)
			{
				if (asvn.Contains(vn))
					throw new ConflictingExprTypesException(typeof(string), typeof(double));
				if (anvn.Add(vn))
				{
					aovn.Remove(vn);
					NumChecks[vn] = null;
				}
			}
			AddNames(anvn, asvn, lnvn, lsvn, lovn);
		}
		
		///<summary>Collects the names used where only a number fits (num: this node is such a place)</summary>
		protected virtual void NumOnly(bool num, List<string> names)
		{
			// An operand is in a number-only place when its parent is, when the operator is not a
			// plus, or when the plus subtracts anything. In a*b and a-b both names count, while in
			// a+b neither does unless the plus itself is in such a place.
			foreach (var a in pos.Concat(neg))
				a.NumOnly(num || op != ArithOp.plus || neg.Length > 0, names);
		}
		
		///<summary>Lists each name used in the set of its type</summary>
		protected virtual void AddNames(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn)
		{
			foreach (var a in pos.Concat(neg))
				a.AddNames(anvn, asvn, lnvn, lsvn, lovn);
		}
		
		#endregion
		
		#region Optimization
		
		public bool IsSame(IOptExpr oe)
		{
			var b = oe as OptExprBase;
			return b != null && b.GetType() == GetType() && Equals(key, b.key) && slot == b.slot && Same(pos, b.pos) && Same(neg, b.neg);
		}
		
		static bool Same(OptExprBase[] a, OptExprBase[] b) => a.Length == b.Length && a.Zip(b, (x, y) => x.IsSame(y)).All(s => s);
		
		public IOptExpr Optimize(string[] nvn, string[] svn, string[] ovn)
		{
			// Operands are optimized first, so the fold here sees literals already made from the
			// subtrees. A structural match returns this, so callers can see no change by
			// reference.
			var res = Map(a => a.Optimize(nvn, svn, ovn)).Fold();
			return res.IsSame(this) ? this : res;
		}
		
		///<summary>Folds the literal operands</summary>
		OptExprBase Fold()
		{
			OptExprBase res;
			bool lit(OptExprBase a) => a is IOptLiteralExpr;
			var mlt = op == ArithOp.mlt;
			double fold(OptExprBase[] l) => l.Where(lit).Select(a => Num(a.GetRes())).Aggregate(mlt ? 1d : 0d, (r, v) => mlt ? r * v : r + v);
			var p = pos.Where(a => !lit(a)).ToList();
			var n = neg.Where(a => !lit(a)).ToList();
			// When all operands are literals the node is evaluated now, because literals already
			// hold val; for example, 2*3 becomes the literal 6.
			if (op != ArithOp.none && p.Count + n.Count == 0)
				res = Lit(Eval());
			else if (mlt || op == ArithOp.plus && GetResType() == typeof(double))
			{
				// numbers: the literals make one constant, put first (a plus subtracts one below 0 last)
				double c = fold(pos), d = fold(neg);
				// For a multiply, 2*x*3/4 gives c=6 and d=4, so it becomes 6*x/4. For a plus,
				// 5+x-8 nets to -3 and becomes x-3, 2+x-2 drops the constant, and a lone x is
				// returned as it is.
				if (mlt)
				{
					if (c != 1)
						p.Insert(0, Lit(c));
					if (d != 1)
						n.Add(Lit(d));
				}
				else if (c - d < 0)
					n.Add(Lit(d - c));
				else if (c - d != 0)
					p.Insert(0, Lit(c - d));
				res = p.Count == 1 && n.Count == 0 ? p[0] : Make(op, p.ToArray(), n.ToArray());
			}
			else if (op == ArithOp.plus)
				res = FoldJoin();
			else
				res = this;
			return res;
		}
		
		///<summary>Joins neighbouring literals of a plus where the left to right result stays: a leading run, and after a string</summary>
		OptExprBase FoldJoin()
		{
			OptExprBase res;
			var list = new List<OptExprBase>();
			// lead means every operand so far is a literal, strBefore means a string occurs before
			// the last kept item, and str means one occurs up to and including it. Nodes here have
			// no negatives, because Make picks the number plus whenever a plus subtracts.
			bool lead = true, strBefore = false, str = false;
			foreach (var a in pos)
			{
				var last = list.LastOrDefault();
				// Literals merge only where left-to-right order cannot change the result: in the
				// leading run (1+2 adds, 1+"a" joins), after a string, or after a string literal.
				// a+1+2 is kept as it is, since if a holds "s" the result is "s12", not "s3".
				if (a is IOptLiteralExpr && last is IOptLiteralExpr && (lead || strBefore || last is OptSLiteralExpr))
					list[list.Count - 1] = Lit(lead ? Add(last.GetRes(), a.GetRes()) : Str(last.GetRes()) + Str(a.GetRes()));
				else
				{
					list.Add(a);
					strBefore = str;
				}
				lead = lead && a is IOptLiteralExpr;
				// Example: the operands 1, 2, a, "x", 3, 4 become 3, a, "x34".
				str = strBefore || list.Last().GetResType() == typeof(string);
			}
			res = list.Count == 1 ? list[0] : Make(op, list.ToArray(), none);
			return res;
		}
		
		public void SetWrapper(OptExprWrapper wrapper)
		{
		}
		
		public void ClampLists()
		{
		}
		
		#endregion
		
		#region Calculation
		
		static double Num(object v) => v == null ? 0 : (double)v;
		
		static string Str(object v) => v is double d ? d.ToString(CultureInfo.InvariantCulture) : (string)v ?? "";
		
		///<summary>+ of two values: joins when one is a string, else adds (null is 0 or "")</summary>
		static object Add(object a, object b) => a is string || b is string ? Str(a) + Str(b) : (object)(Num(a) + Num(b));
		
		public object GetRes() => val;
		
		object Eval()
		{
			object res;
			switch (op)
			{
				case ArithOp.plus:
					// The first positive value is the seed, so 1+2+"a" gives 3 and then "3a", and
					// 1+"2" gives "12". With no positives the seed is 0.
					res = pos.Skip(1).Aggregate(pos.Length > 0 ? pos[0].GetRes() : 0d, (r, a) => Add(r, a.GetRes()));
					res = neg.Aggregate(res, (r, a) => Num(r) - Num(a.GetRes()));
					break;
				case ArithOp.mlt:
					res = neg.Aggregate(pos.Aggregate(1d, (r, a) => r * Num(a.GetRes())), (r, a) => r / Num(a.GetRes()));
					break;
				case ArithOp.pow:
					res = Math.Pow(Num(pos[0].GetRes()), Num(pos[1].GetRes()));
					break;
				default:
					// A bound variable reads its slot when the action runs, so values written to
					// the shared array before that are seen.
					res = slot >= 0 ? values.GetValue(slot) : val;
					break;
			}
			return res;
		}
		
		public IEnumerable<Action> GetCalc()
		{
			// The order is post-order: (a+1)*b yields read a, a+1, read b, then the product.
			// Literals and unbound named variables add no action and keep their val.
			foreach (var a in pos.Concat(neg))
				foreach (var calc in a.GetCalc())
					yield return calc;
			if (op != ArithOp.none || slot >= 0)
				yield return () => val = Eval();
		}
		
		#endregion
		
		#region Text and serialization
		
		/// <summary>
		/// An operator ranks by its ArithOp value and a leaf ranks 9. The exception is a negative
		/// number literal, which ranks 1, so it is bracketed under operators valued above 1.
		/// </summary>
		int Prec => op != ArithOp.none ? (int)op : key is double d && d < 0 ? 1 : 9;
		
		public virtual string ToString(string[] nn, string[] ns, string[] no)
		{
			var res = new StringBuilder(op == ArithOp.mlt && pos.Length == 0 ? "1" : "");
			var signs = op == ArithOp.plus ? "+-" : op == ArithOp.mlt ? "*/" : "^";
			var i = 0;
			foreach (var a in pos.Concat(neg))
			{
				if (i >= pos.Length)
					res.Append(signs[1]);
				else if (i > 0)
					res.Append(signs[0]);
				var text = a.ToString(nn, ns, no);
				// An operand of lower rank is always bracketed. One of equal rank is bracketed
				// too, unless it is the first positive operand of a plus or multiply, which gives
				// a-b-c but a-(b-c), and (a^b)^c.
				var paren = a.Prec < Prec || a.Prec == Prec && (i > 0 || pos.Length == 0 || op == ArithOp.pow);
				res.Append(paren ? "(" + text + ")" : text);
				i++;
			}
			if (op == ArithOp.none)
				res.Append(slot >= 0 ? new[] { nn, ns, no }[Kind][slot] : key == null ? "null" : key is string s ? "\"" + s + "\"" : Str(key));
			return res.ToString();
		}
		
		///<summary>Writes a kind tag (a literal's type 0-2, a bound variable's 3-5, 10 + an operator) and the node's data</summary>
		public void Save(BinaryWriter bw)
		{
			if (op != ArithOp.none)
			{
				bw.Write((byte)(10 + (int)op));
				foreach (var l in new[] { pos, neg })
				{
					bw.Write(l.Length);
					foreach (var a in l)
						a.Save(bw);
				}
			}
			else if (slot >= 0)
			{
				bw.Write((byte)(3 + Kind));
				bw.Write(slot);
			}
			else
			{
				bw.Write((byte)Kind);
				if (key is double d)
					bw.Write(d);
				if (key is string s)
					bw.Write(s);
			}
		}
		
		public static OptExprBase Load(BinaryReader br, double[] n, string[] s, object[] o)
		{
			OptExprBase res;
			OptExprBase[] list() => Enumerable.Range(0, br.ReadInt32()).Select(i => Load(br, n, s, o)).ToArray();
			var tag = br.ReadByte();
			switch (tag)
			{
				case 0: res = new OptNLiteralExpr(br.ReadDouble()); break;
				case 1: res = new OptSLiteralExpr(br.ReadString()); break;
				case 2: res = new OptNullLiteralExpr(); break;
				case 3: res = new OptNVarExpr(n, br.ReadInt32()); break;
				case 4: res = new OptSVarExpr(s, br.ReadInt32()); break;
				case 5: res = new OptOVarExpr(o, br.ReadInt32()); break;
				// Arguments are evaluated left to right, so the positive list is read before the
				// negative one, in the order Save wrote them.
				default: res = Make((ArithOp)(tag - 10), list(), list()); break;
			}
			return res;
		}
		
		#endregion
	}
}
