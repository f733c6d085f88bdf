using System;

namespace xBase
{
	/// <summary>
	/// Field descriptor
	/// </summary>
	public class DBaseFieldDescriptor
	{
		/// <summary>
		/// Name of the field
		/// </summary>
		private string fieldName;

		/// <summary>
		/// Type of field (C, N, F, D, L, M, P)
		/// </summary>
		private string fieldType;

		/// <summary>
		/// Field displacement
		/// </summary>
		private long fieldDisplacement;

		/// <summary>
		/// Length of the field
		/// </summary>
		private int fieldLength;

		/// <summary>
		/// Precision for the decimal values
		/// </summary>
		private int fieldPrecision;

		/// <summary>
		/// Field flags
		/// </summary>
		private int fieldFlags;

		/// <summary>
		/// Next increment
		/// </summary>
		private long incrementNext;

		/// <summary>
		/// Increment step
		/// </summary>
		private int incrementStep;

		/// <summary>
		/// Pointer to the memo file
		/// </summary>
		private DBaseMemoFile memoFile;

		/// <summary>
		/// Offset from the start of the record
		/// </summary>
		private long fieldOffset;

		/// <summary>
		/// Create the field descriptor
		/// </summary>
		/// <param name="fieldName"></param>
		/// <param name="fieldType"></param>
		/// <param name="fieldDisplacement"></param>
		/// <param name="fieldLength"></param>
		/// <param name="fieldPrecision"></param>
		/// <param name="fieldFlags"></param>
		/// <param name="incrementNext"></param>
		/// <param name="incrementStep"></param>
		/// <param name="memoFile"></param>
		/// <param name="fieldOffset"></param>
		public DBaseFieldDescriptor(
			string fieldName, string fieldType, 
			long fieldDisplacement, int fieldLength, 
			int fieldPrecision, int fieldFlags, long incrementNext, 
			int incrementStep, DBaseMemoFile memoFile,
			long fieldOffset)
		{
			// fieldOffset is where the field starts within a record; Read and Write use it, not
			// fieldDisplacement.
			this.fieldName = fieldName;
			this.fieldType = fieldType;
			this.fieldDisplacement = fieldDisplacement;
			this.fieldLength = fieldLength;
			this.fieldPrecision = fieldPrecision;
			this.fieldFlags = fieldFlags;
			this.incrementNext = incrementNext;
			this.incrementStep = incrementStep;
			this.memoFile = memoFile;
			this.fieldOffset = fieldOffset;
		}

		public string GetFieldName()
		{
			return fieldName;
		}

		public string GetFieldType()
		{
			return fieldType;
		}

		public long GetFieldDisplacement()
		{
			return fieldDisplacement;
		}

		public int GetFieldLength()
		{
			return fieldLength;
		}

		public int GetFieldPresision()
		{
			return fieldPrecision;
		}

		public int GetFieldFlags()
		{
			return fieldFlags;
		}

		public long GetFieldIncrementNext()
		{
			return incrementNext;
		}

		public int GetFieldIncrementStep()
		{
			return incrementStep;
		}

		public DBaseMemoFile GetMemoFile()
		{
			return memoFile;
		}

		public long GetFieldOffset()
		{
			return fieldOffset;
		}

		public override string ToString()
		{
			return fieldName + " , " + 
				typeToText(fieldType) + " , " + 
				fieldLength.ToString() + "."
				+ fieldPrecision.ToString() +
				" [" + fieldDisplacement.ToString() + "]" +
				" ; " + flagToText(fieldFlags);
		}

		private string flagToText(int flag)
		{
			string type = "Unknown : " + flag.ToString();

			// Only the exact values listed are named; other combinations of bits fall through to
			// "Unknown".
			switch(flag)
			{
				case 0x00:
					type = "Standard field";
					break;
				case 0x01:
					type = "System Column (not visible to user)";
					break;
				case 0x02:
					type = "Column can store null values";
					break;
				case 0x04:
					type = "Binary column (for CHAR and MEMO only)";
					break;
				case 0x06:
					type = "When a field is NULL and binary (Integer, Currency, and Character/Memo fields)";
					break;
				case 0x0C:
					type = "Column is autoincrementing";
					break;
				default:
					break;
			}

			return type;
		}

		private string typeToText(string type)
		{
			string ret = "Unknown : " + type;

			// Lists more types than the field data class parses; the others are read as null.
			switch(type)
			{
				case "C":
					ret = "Character";
					break;
				case "Y":
					ret = "Currency";
					break;
				case "N":
					ret = "Numeric";
					break;
				case "F":
					ret = "Float";
					break;
				case "D":
					ret = "Date";
					break;
				case "T":
					ret = "DateTime";
					break;
				case "B":
					ret = "Double";
					break;
				case "I":
					ret = "Integer";
					break;
				case "L":
					ret = "Logical";
					break;
				case "M":
					ret = "Memo";
					break;
				case "G":
					ret = "General";
					break;
				case "P":
					ret = "Picture";
					break;
				case "Q":
					ret = "Varbinary";
					break;
				case "V":
					ret = "Varchar (binary)";
					break;
			}
			return ret;
		}
	}
}
