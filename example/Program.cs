using System;
using xBase;

namespace Example
{
	/// <summary>
	/// Prints a table and each of its records: Example.exe folder table
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			VTable table = new VTable(args[1], args[0]);
			table.OpenFile();
			Console.WriteLine(table.ToString());
			for (long i = 0; i < table.RecordCount(); i++)
			{
				Console.WriteLine(table.ReadRecord(i).ToString());
			}
			table.CloseFile();
		}
	}
}
