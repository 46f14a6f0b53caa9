// Stand-in for the PascalABC.NET runtime (PABCSystem): only the routines this project calls.
using System.Collections.Generic;

namespace PABCSystem_implementation______
{
	///<summary>
	///Collection helpers the engine calls
	///</summary>
	public static class PABCSystem_implementation______
	{
		public static void RemoveLast<T>(this List<T> list) => list.RemoveAt(list.Count - 1);
	}
}
