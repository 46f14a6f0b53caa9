// Stand-in for the PascalABC.NET runtime (PABCSystem): only the routines this project calls.
using System;
using System.Linq;

namespace PABCSystem
{
	///<summary>
	///System routines the engine calls
	///</summary>
	public static class PABCSystem
	{
		public static T[] ArrFill<T>(int count, T value) => Enumerable.Repeat(value, count).ToArray();
		
		public static void Writeln(object obj) => Console.WriteLine(obj);
		
		public static void Readln() => Console.ReadLine();
	}
}
