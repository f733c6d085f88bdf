using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Tests
{
	/// <summary>
	/// Writes the small dBASE III tables and vformat memo files that the tests read.
	/// </summary>
	internal static class TableFiles
	{
		/// <summary>
		/// Writes a .dbf updated on 31 Jan 2024: fields as "NAME C 10 0" (name, type, length,
		/// precision), records as their bytes in text, the deletion flag first.
		/// </summary>
		public static void WriteTable(string path, byte type, string[] fields, params string[] records)
		{
			List<byte> bytes = new List<byte> { type, 124, 1, 31 };
			bytes.AddRange(BitConverter.GetBytes(records.Length));
			bytes.AddRange(BitConverter.GetBytes((short)(32 + 32 * fields.Length + 1)));
			bytes.AddRange(BitConverter.GetBytes((short)(1 + fields.Sum(field => int.Parse(field.Split(' ')[2])))));
			bytes.AddRange(new byte[20]);
			foreach (string field in fields)
			{
				string[] parts = field.Split(' ');
				byte[] descriptor = new byte[32];
				Bytes(parts[0]).CopyTo(descriptor, 0);
				descriptor[11] = (byte)parts[1][0];
				descriptor[16] = byte.Parse(parts[2]);
				descriptor[17] = byte.Parse(parts[3]);
				bytes.AddRange(descriptor);
			}
			bytes.Add(0x0D);
			foreach (string record in records)
			{
				bytes.AddRange(Bytes(record));
			}
			bytes.Add(0x1A);
			File.WriteAllBytes(path, bytes.ToArray());
		}

		/// <summary>
		/// Writes a .dbv: a 32-byte header, then each memo behind its 6-byte header. Returns each
		/// memo's 10-byte pointer (length, offset, 0, type 3) as text for a record.
		/// </summary>
		public static string[] WriteDbv(string path, params byte[][] memos)
		{
			List<byte> bytes = new List<byte>(new byte[32]);
			string[] pointers = new string[memos.Length];
			for (int i = 0; i < memos.Length; i++)
			{
				byte[] pointer = new byte[10];
				BitConverter.GetBytes(memos[i].Length).CopyTo(pointer, 0);
				BitConverter.GetBytes(bytes.Count).CopyTo(pointer, 4);
				pointer[9] = 3;
				pointers[i] = new string(pointer.Select(b => (char)b).ToArray());
				bytes.AddRange(pointer.Take(4).Concat(pointer.Skip(8)).Concat(memos[i]));
			}
			File.WriteAllBytes(path, bytes.ToArray());
			return pointers;
		}

		public static byte[] Bytes(string text)
		{
			return text.Select(c => (byte)c).ToArray();
		}
	}
}
