namespace MiscData
{
	///<summary>
	///Параметры чтения и выполнения скрипта
	///</summary>
	public struct ExecParams
	{
		public bool SupprIO;
		public bool lib_mode;
		/// <summary>
		/// Reading a block larger than this throws BlockTooBigException.
		/// </summary>
		public int max_block_size;

		public void SetDefaults()
		{
			SupprIO = false;
			lib_mode = false;
			max_block_size = 10000;
		}
	}

	///<summary>
	///Точка экрана (как для GetCursorPos)
	///</summary>
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
	public struct Point
	{
		public int X;
		public int Y;
	}
}
