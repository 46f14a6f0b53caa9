namespace ExprParser
{
	///<summary>
	///Runs the calculation of an expression
	///</summary>
	public delegate void CalcCallback();
	
	///<summary>
	///Where a type check of a variable applies: the checks dictionaries hold only null
	///</summary>
	public sealed class ExprContextArea
	{
	}
}
