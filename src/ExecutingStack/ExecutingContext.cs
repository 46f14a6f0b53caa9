/*
 * Holds a running script's state: the current block, the numeric and string variables, and a stack
 * of return blocks capped at max_depth. An action of a block may set curr to null to stop or set
 * next to jump.
 */
using System.Collections.Generic;

namespace StmParser
{
	///<summary>
	///Состояние выполнения: текущий блок, переменные и стек вызовов
	///</summary>
	public sealed class ExecutingContext
	{
		public Script scr;
		public StmBlock curr;
		public StmBlock next;
		public Dictionary<string, double> nvs;
		public Dictionary<string, string> svs;

		int max_depth;
		Stack<StmBlock> calls;

		public ExecutingContext(Script scr, StmBlock start, int max_depth)
		{
			this.scr = scr;
			curr = start;
			this.max_depth = max_depth;
			nvs = new Dictionary<string, double>();
			svs = new Dictionary<string, string>();
			calls = new Stack<StmBlock>();
		}

		public void Push(StmBlock bl)
		{
			if(calls.Count >= max_depth) throw new CallStackOverflowException(scr, max_depth);
			calls.Push(bl);
		}

		public void SetVar(string name, double val)
		{
			// A name lives in only one dictionary, so setting it as one type drops it from the
			// other.
			svs.Remove(name);
			nvs[name] = val;
		}

		public void SetVar(string name, string val)
		{
			nvs.Remove(name);
			svs[name] = val;
		}

		///<summary>
		///Выполняет текущий блок и переходит к следующему; false, когда выполнение окончено
		///</summary>
		public bool ExecuteNext()
		{
			var bl = curr;
			next = null;
			foreach(var c in bl.calc) {
				c(this);
				if(curr == null) return false;
			}
			// The next block is the jump target if one was set, else the block's own next, else a
			// popped return block.
			curr = next ?? bl.next ?? (calls.Count != 0 ? calls.Pop() : null);
			return curr != null;
		}
	}
}
