using System;

namespace ExprParser
{
	///<summary>
	///A value of the first type is used where only the second fits
	///</summary>
	public sealed class ConflictingExprTypesException : Exception
	{
		public ConflictingExprTypesException(Type found, Type needed) : base($"{found} used as {needed}") { }
	}
	
	///<summary>
	///A variable that is used as a number holds a string
	///</summary>
	public sealed class ValueCannotBeStr : Exception
	{
	}
	
	///<summary>
	///A variable that is used as a string holds a number
	///</summary>
	public sealed class ValueCannotBeNum : Exception
	{
	}
	
	///<summary>
	///The expression text does not parse
	///</summary>
	public sealed class InvalidExprException : Exception
	{
		public InvalidExprException(string text) : base($"Invalid expression: {text}") { }
	}
}
