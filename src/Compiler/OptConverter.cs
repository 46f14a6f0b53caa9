using ExprParser;
using System;
using System.Collections.Generic;

namespace ExprParser_implementation______
{
	///<summary>
	///Makes wrappers of parsed expressions
	///</summary>
	public sealed class OptConverter
	{
		///<summary>A wrapper of e (conv applied to its tree), its variables typed and bound: ready to calculate</summary>
		public OptExprWrapper GetOptExprWrapper(Expr e, Func<OptExprBase, OptExprBase> conv)
		{
			OptExprWrapper res = (conv == null ? e.Main : conv(e.Main)).Wrap();
			res.n_vars_names = res.s_vars_names = res.o_vars_names = new string[0];
			res.n_vars = new double[0];
			res.s_vars = new string[0];
			res.o_vars = new object[0];
			res = res.Optimize(new HashSet<string>(), new HashSet<string>());
			return res;
		}
	}
}
