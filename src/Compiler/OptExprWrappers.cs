/*
 * Wrappers that each keep one main node. Calc runs StartCalc on the given variables and then
 * returns the result the main node last stored. The three sealed kinds differ only in the node
 * kind their constructors accept.
 */
using System.Collections.Generic;

namespace ExprParser
{
	///<summary>
	///A wrapper that keeps its main node
	///</summary>
	public abstract class OptMainExprWrapper : OptExprWrapper
	{
		OptExprBase main;
		
		protected OptMainExprWrapper(OptExprBase main)
		{
			this.main = main;
		}
		
		public override OptExprBase GetMain() => main;
		
		public override void SetMain(OptExprBase Main)
		{
			main = Main;
		}
		
		/// <summary>
		/// MemberwiseClone makes a shallow copy, so the copy shares the main node until SetMain
		/// replaces it.
		/// </summary>
		protected internal override OptExprWrapper GetNewInst() => (OptExprWrapper)MemberwiseClone();
		
		public override object Calc(Dictionary<string, double> n_vars, Dictionary<string, string> s_vars)
		{
			StartCalc(n_vars, s_vars);
			return main.GetRes();
		}
	}
	
	public sealed class OptNExprWrapper : OptMainExprWrapper
	{
		public OptNExprWrapper(OptNExprBase main) : base(main) { }
	}
	
	public sealed class OptSExprWrapper : OptMainExprWrapper
	{
		public OptSExprWrapper(OptSExprBase main) : base(main) { }
	}
	
	public sealed class OptOExprWrapper : OptMainExprWrapper
	{
		public OptOExprWrapper(OptOExprBase main) : base(main) { }
	}
}
