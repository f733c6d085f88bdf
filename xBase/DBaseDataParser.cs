using System;
using System.Collections;
using System.Text;

namespace xBase
{
	/// <summary>
	/// Data parser to increase speed and costomize some parsing.
	/// </summary>
	internal class DBaseDataParser
	{
		#region convert to type

		/// <summary>
		/// Convert a byte array to a long
		/// </summary>
		/// <param name="byteArray">Byte array to convert to long</param>
		/// <param name="start">Start position</param>
		/// <param name="length">Length to convert</param>
		/// <returns></returns>
		public static long ByteArrayToLong(byte[] byteArray, long start, long length)
		{
			// An empty array yields 0 regardless of start and length; a non-empty array must hold
			// every index from start to start + length - 1.
			if (byteArray.Length == 0)
			{
				return 0;
			}

			long result = 0;
			int shift = 0;

			// Little-endian: the byte at start is least significant. Example: bytes 0x10, 0x02
			// give 0x0210 = 528.
			for (long i = start; i < start + length; i++)
			{
				// The shifted byte is an int before it is widened, so only up to four bytes
				// fit without the top byte turning the result negative.
				result = result | (byteArray[i] << shift);
				shift += 8;
			}

			return result;
		}

		/// <summary>
		/// Convert a long to a byte array
		/// </summary>
		/// <param name="value">Long to convert</param>
		/// <returns></returns>
		public static byte[] LongToByteArray(long value)
		{
			// BitConverter uses the machine byte order and always returns eight bytes.
			return BitConverter.GetBytes(value);
		}

		/// <summary>
		/// Convert a reverse byte array to a long
		/// </summary>
		/// <param name="byteArray">Byte array to convert to long</param>
		/// <param name="start">Start position</param>
		/// <param name="length">Length to convert</param>
		/// <returns></returns>
		public static long ByteArrayToLongRight(byte[] byteArray, long start, long length)
		{
			if (byteArray.Length == 0)
			{
				return 0;
			}

			long result = 0;
			int shift = 0;

			// Big-endian: the loop runs from index length - 1 down to start, so length is an end
			// index plus one, not a count from start.
			for (long i = length - 1; i >= start; i--)
			{
				result = result | (byteArray[i] << shift);
				shift += 8;
			}
			return result;
		}

		public static long ByteArrayToLongRightZero(byte[] byteArray, long start, long length)
		{
			if (byteArray.Length == 0)
			{
				return 0;
			}

			long result = 0;
			int shift = 0;

			// Reads indexes start + 1 through start + length, skipping the byte at start; the byte
			// at start + length is least significant.
			for (long i = start + length; i >= start + 1; i--)
			{
				result = result | (byteArray[i] << shift);
				shift += 8;
			}

			return result;
		}
		/// <summary>
		/// Convert a byte array to a string
		/// </summary>
		/// <param name="byteArray">byte array to convert</param>
		/// <param name="start">start position</param>
		/// <param name="length">length</param>
		/// <returns></returns>
		public static string ByteArrayToString(byte[] byteArray, long start, long length)
		{
			if (byteArray.Length == 0)
			{
				return string.Empty;
			}

			// The result buffer keeps the requested length, so a short input leaves trailing zero
			// bytes that become spaces and are trimmed.
			byte[] toConvert = new byte[length];

			if (byteArray.Length >= start)
			{
				// Clamps the copy so reading past the end of the array does not throw.
				if (byteArray.Length < start + length)
				{
					length = byteArray.Length - start;
				}

				Array.Copy(byteArray, start, toConvert, 0, length);
			}

			// Uses the system's default ANSI code page, so the text depends on the machine's
			// locale; NUL padding becomes spaces before trimming.
			return Encoding.Default.GetString(toConvert).Replace('\0', ' ').Trim();
		}

		/// <summary>
		/// Convert a string to a byte array
		/// </summary>
		/// <param name="value">value to convert</param>
		/// <returns></returns>
		public static byte[] StringToByteArray(string value)
		{
			// Each char is truncated to its low byte; characters above 255 lose their high bits.
			char[] c = value.ToCharArray();
			byte[] b = new byte[value.Length];

			for (int i = 0; i < c.Length; i++)
			{
				b[i] = (byte)c[i];
			}

			return b;
		}

		#endregion

		#region data transform methods

		/// <summary>
		/// Enumeration for encoding direction for character encoding.
		/// </summary>
		public enum EncodeDirection{WIN2DOS, DOS2WIN};

		/// <summary>
		/// Encode a byte array according to the Enocde Direction
		/// </summary>
		/// <param name="input">The input byte array</param>
		/// <param name="direction">The encoding direction</param>
		/// <returns></returns>
		public static byte[] Encode(byte[] input, EncodeDirection direction)
		{
			byte[] result = new byte[input.Length];

			// Tables are built lazily on first use; the flag is not synchronized between threads.
			if (_created == false)
			{
				CreateHashtables();
			}

			Hashtable table;

			if (direction == EncodeDirection.DOS2WIN)
			{
				table = _Dos2Win;
			}
			else
			{
				table = _Win2Dos;
			}

			for (int i = 0; i < input.Length; i++)
			{
				// Bytes with no table entry pass through unchanged.
				if (table.ContainsKey("ENC_" + input[i].ToString()))
				{
					int add = (int)table["ENC_" + input[i].ToString()];
					// result starts as zeros, so += simply stores the mapped value.
					result[i] += (byte)add;
				}
				else
				{
					result[i] += input[i];
				}
			}
			return result;
		}

		/// <summary>
		/// hashtables for character encoding
		/// </summary>
		private static Hashtable _Win2Dos = new Hashtable();
		private static Hashtable _Dos2Win = new Hashtable();
		private static bool _created = false;

		public static void CreateHashtables()
		{
			// dos[i] maps to win[i]; both arrays must stay the same length and in the same order.
			int[] dos = new int[] {128, 129, 130, 131, 132, 133, 134, 135, 136, 137, 138, 139, 140, 141, 142, 143, 145, 146, 147, 148, 149, 150, 151, 152, 153, 154, 155, 156, 157, 158, 159, 160, 161, 162, 163, 164, 165, 166, 167, 168, 169, 170, 171, 172, 173, 174, 175, 176, 177, 178, 179, 180, 181, 182, 183, 184, 185, 186, 189, 190, 198, 199, 204, 207, 208, 209, 210, 211, 212, 214, 215, 216, 219, 221, 222, 223, 224, 225, 226, 227, 228, 229, 230, 231, 232, 233, 234, 235, 236, 237, 238, 239, 240, 241, 242, 243, 244, 245, 246, 247, 248, 249, 250, 251, 252, 253, 254, 255};
			int[] win = new int[] {199, 252, 233, 226, 228, 224, 229, 231, 234, 235, 232, 239, 238, 236, 196, 197, 230, 198, 244, 246, 242, 251, 249, 255, 214, 220, 248, 163, 216, 215, 131, 225, 237, 243, 250, 241, 209, 170, 186, 191, 174, 172, 189, 188, 161, 171, 187, 166, 166, 166, 166, 166, 193, 194, 192, 169, 166, 166, 162, 165, 227, 195, 166, 164, 240, 208, 202, 203, 200, 205, 206, 207, 166, 166, 204, 175, 211, 223, 212, 210, 245, 213, 181, 254, 222, 218, 219, 217, 253, 221, 175, 180, 173, 177, 61, 190, 182, 167, 247, 184, 176, 168, 183, 185, 179, 178, 166, 160};

			for (int i = 0; i < dos.Length; i++)
			{
				// Several dos codes share one win code, so only the first pairing is kept for each
				// key; later duplicates are skipped in both directions. An ASCII win code such as
				// 61 ('=') stands as it is when going to DOS.
				if (_Dos2Win.ContainsKey("ENC_" + dos[i].ToString()) == false)
				{
					_Dos2Win.Add("ENC_" + dos[i].ToString(), win[i]);
				}
				if (win[i] > 127 && _Win2Dos.ContainsKey("ENC_" + win[i].ToString()) == false)
				{
					_Win2Dos.Add("ENC_" + win[i].ToString(), dos[i]);
				}
			}
			_created = true;
		}

		#endregion
	}
}
