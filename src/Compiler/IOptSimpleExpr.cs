namespace ExprParser
{
	///<summary>
	///A literal or a plain variable
	///</summary>
	public interface IOptSimpleExpr : IOptExpr
	{
	}
	
	///<summary>
	///A constant: GetRes gives its value without calculation
	///</summary>
	public interface IOptLiteralExpr : IOptSimpleExpr
	{
	}
}
