/*
 * Literal leaves set key and val when they are constructed, so GetRes has their value without any
 * calc action.
 */
namespace ExprParser
{
	public sealed class OptNLiteralExpr : OptNExprBase, IOptLiteralExpr
	{
		public OptNLiteralExpr(double value)
		{
			key = val = value;
		}
	}
	
	public sealed class OptSLiteralExpr : OptSExprBase, IOptLiteralExpr
	{
		public OptSLiteralExpr(string value)
		{
			key = val = value;
		}
		
		protected override void NumOnly(bool num, System.Collections.Generic.List<string> names)
		{
			// A string in a place where only a number fits stops type deduction.
			if (num)
				throw new ConflictingExprTypesException(typeof(string), typeof(double));
		}
	}
	
	public sealed class OptNullLiteralExpr : OptOExprBase, IOptLiteralExpr
	{
	}
}
