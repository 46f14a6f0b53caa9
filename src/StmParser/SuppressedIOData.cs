namespace StmParser
{
	///<summary>
	///Stand-in for the keyboard and mouse, filled by the host, used when ExecParams.SupprIO is set
	///</summary>
	public sealed class SuppressedIOData
	{
		///<summary>
		///A byte per key code, bit 1 = toggled
		///</summary>
		public byte[] ks = new byte[256];

		/// <summary>
		/// GetMousePos reads these when SupprIO is set.
		/// </summary>
		public int mX;
		public int mY;
	}
}
