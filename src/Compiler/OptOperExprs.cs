namespace ExprParser
{
	///<summary>
	///Adds and subtracts numbers
	///</summary>
	public sealed class OptNPlusExpr : OptNExprBase, IOptPlusExpr
	{
	}
	
	///<summary>
	///Joins its operands left to right, one of them a string
	///</summary>
	public sealed class OptSPlusExpr : OptSExprBase, IOptPlusExpr
	{
	}
	
	///<summary>
	///Adds or joins left to right: numbers add until a string joins in
	///</summary>
	public sealed class OptOPlusExpr : OptOExprBase, IOptPlusExpr
	{
	}
	
	///<summary>
	///Multiplies the positive operands and divides by the negative ones
	///</summary>
	public sealed class OptMltExpr : OptNExprBase, IOptMltExpr
	{
		public bool AnyNegative() => neg.Length > 0;
	}
	
	///<summary>
	///Raises the first operand to the power of the second
	///</summary>
	public sealed class OptPowExpr : OptNExprBase, IOptPowExpr
	{
	}
}
