using System;

namespace ExprParser
{
	///<summary>
	///A node whose result is a number
	///</summary>
	public abstract class OptNExprBase : OptExprBase
	{
		public override Type GetResType() => typeof(double);
		
		internal override OptExprWrapper Wrap() => new OptNExprWrapper(this);
	}
	
	///<summary>
	///A node whose result is a string
	///</summary>
	public abstract class OptSExprBase : OptExprBase
	{
		public override Type GetResType() => typeof(string);
		
		internal override OptExprWrapper Wrap() => new OptSExprWrapper(this);
	}
	
	///<summary>
	///A node whose result is a number, a string or null
	///</summary>
	public abstract class OptOExprBase : OptExprBase
	{
		public override Type GetResType() => typeof(object);
		
		internal override OptExprWrapper Wrap() => new OptOExprWrapper(this);
	}
}
