using System;
using System.Globalization;
using System.Collections;
using System.IO;

namespace xBase
{
	/// <summary>
	/// Summary description for DBaseFieldData.
	/// </summary>
	public class DBaseFieldData
	{
		/// <summary>
		/// originalValue comes from the file; newValue is only what the caller set. GetValue
		/// returns only the original.
		/// </summary>
		private object originalValue; // loaded from buffer
		private object newValue; // set if the value has changed
		private DBaseFieldDescriptor descriptor; // field spec
		private bool fieldChanged;
		private byte[] memoPointer;

		public DBaseFieldData
			(DBaseFieldDescriptor descriptor)
		{
			SetDescriptor(descriptor);
		}

		/// <summary>
		/// Set the value for the field
		/// </summary>
		public void SetNewValue(object value)
		{
			// Any call marks the field as changed, even with null or an unchanged value, so Write
			// will overwrite it.
			fieldChanged = true;
			newValue = value;
		}

		/// <summary>
		/// Convert the input valuet o an object type
		/// </summary>
		public void StringToFieldData(string value)
		{
			object newValue = null;

			try
			{
				// Blank or whitespace input stores null, which Write turns into an all-space
				// field.
				if (value.Trim().Equals("") == false)
				{
					if (descriptor.GetFieldType().Equals("C"))
					{
						newValue = value;
					}
					else if (descriptor.GetFieldType().Equals("N"))
					{
						try
						{
							newValue = double.Parse(value);
						}
						catch
						{
							// Numeric text that cannot be parsed becomes 0 instead of raising an
							// error.
							newValue = 0;
						}
					}
					else if (descriptor.GetFieldType().Equals("D"))
					{
						try
						{
							// Dates are parsed with the de-CH culture no matter what the thread
							// culture is; a failure falls back to 1 Jan 1900.
							newValue = DateTime.Parse(value, new CultureInfo("de-CH",true), DateTimeStyles.NoCurrentDateDefault);
						}
						catch
						{
							newValue = new DateTime(1900, 1, 1, 0, 0, 0);
						}
					}
					else if (descriptor.GetFieldType().Equals("L"))
					{
						// Only the Logical parse can raise the FormatException that is wrapped
						// below.
						newValue = bool.Parse(value);
					}
					else if (descriptor.GetFieldType().Equals("M"))
					{
						newValue = stringToMemoArray(value);
					}
				}

				SetNewValue(newValue);
			}
			catch (FormatException e)
			{
				DBaseException newException = new
					DBaseException("Format exception [" + value + "] for type " +
					descriptor.GetFieldType(), e);
				newException.SetFieldName(descriptor.GetFieldName());
				throw newException;
			}
		}

		private object stringToMemoArray(string value)
		{
			object result = value;

			// Input wrapped in braces is split on "', '"; the parsed list is not returned, so the
			// result is always the input string.
			if(value.IndexOf('{') == 0 && value.LastIndexOf('}') == value.Length - 1)
			{
				string[] values = value.Split(new string[]{"', '"}, StringSplitOptions.None);

				if(values.Length > 0)
				{
					ArrayList list = new ArrayList();

					values[0] = values[0].Substring(1, values[0].Length - 1);
					values[values.Length - 1] = values[values.Length - 1].Substring(0, values[values.Length - 1].Length - 2);

					foreach(string val in values)
					{
						list.Add(stringToMemoArray(val));
					}
				}
				else
				// not a valid array
				{
					result = value;
				}
			}

			return result;
		}

		/// <summary>
		/// Set the original value
		/// </summary>
		/// <param name="dbByteData"></param>
		private void setOriginalValue(byte[] dbByteData)
		{
			// Reads at most the field length and trims spaces and NUL padding.
			string str = DBaseDataParser.ByteArrayToString(dbByteData,0,descriptor.GetFieldLength()).Trim();
			object parsedObject = null;

			// character field
			if (descriptor.GetFieldType().Equals("C"))
			{
				parsedObject = str;
			}
			// numeric field
			else if (descriptor.GetFieldType().Equals("N"))
			{
				if (str.Equals("") == false)
				{
					// Precision 0 parses as int (long when it does not fit), otherwise as double
					// with a period for the decimal point; a bad value becomes 0 and an empty
					// value stays null.
					if (descriptor.GetFieldPresision() == 0)
					{
						try
						{
							parsedObject = int.Parse(str);
						}
						catch (OverflowException)
						{
							parsedObject = long.Parse(str);
						}
						catch
						{
							parsedObject = 0;
						}
					}
					else
					{
						try
						{
							parsedObject = double.Parse(str, CultureInfo.InvariantCulture);
						}
						catch
						{
							parsedObject = 0;
						}
					}
				}
			}
			// date field
			else if (descriptor.GetFieldType().Equals("D"))
			{
				if (str.Equals("") == false)
				{
					try
					{
						// Stored dates are fixed yyyyMMdd text, e.g. "20240131".
						parsedObject = new DateTime(int.Parse(str.Substring(0, 4)), int.Parse(str.Substring(4, 2)), int.Parse(str.Substring(6, 2)));
					}
					catch
					{
						parsedObject = new DateTime(1900, 1, 1, 0, 0, 0);
					}
				}
			}
			// logical field
			else if (descriptor.GetFieldType().Equals("L"))
			{
				// Any value other than T or F, including "?", leaves the value null.
				if (str.Equals("T"))
				{
					parsedObject = true;
				}
				else if (str.Equals("F"))
				{
					parsedObject = false;
				}
			}
			// memo field
			else if (descriptor.GetFieldType().Equals("M"))
			{
				// The raw field bytes are kept as the memo pointer for display and rewriting.
				memoPointer = dbByteData;
				parsedObject = descriptor.GetMemoFile().ReadMemo(memoPointer);
			}

			originalValue = parsedObject;
		}

		/// <summary>
		/// Set the field descriptor
		/// </summary>
		private void SetDescriptor(DBaseFieldDescriptor descriptor)
		{
			this.descriptor = descriptor;
		}

		/// <summary>
		/// Get the field value
		/// </summary>
		public object GetValue()
		{
			return originalValue;
		}

		/// <summary>
		/// Get the new value
		/// </summary>
		/// <returns></returns>
		public object GetNewValue()
		{
			return newValue;
		}

		/// <summary>
		/// Has the field value changed
		/// </summary>
		public bool HasChanged()
		{
			return fieldChanged;
		}

		/// <summary>
		/// Formatted value of the field
		/// </summary>
		/// <returns>Formatted output</returns>
		public override string ToString()
		{
			string formatted = this.GetFieldDescription().GetFieldName() + " = ";
			object fValue = this.GetValue();
			if (fValue == null)
			{
				fValue = "";
			}

			if (memoPointer != null)
			{
				formatted = formatted + "[" + descriptor.GetMemoFile().GetMemoOffset(memoPointer).ToString() +
					" / " + descriptor.GetMemoFile().GetMemoLength(memoPointer).ToString() +
					"]";
			}

			if(GetValue() != null)
			{
				if(fValue.GetType() == typeof(object[]))
				{
					formatted += arrayToString((object[])fValue);
				}
				else
				{
					formatted = formatted + "'" + fValue.ToString() + "'";
				}
			}
			else
			{
				formatted += "*** NULL ***";
			}

			return formatted;
		}

		private string arrayToString(object[] arrayObject)
		{
			string formatted = " {";

			bool first = true;

			foreach(object obj in arrayObject)
			{
				if(first)
				{
					first = false;
				}
				else
				{
					formatted += ", ";
				}

				if(obj != null)
				{
					if(obj.GetType() == typeof(object[]))
					{
						formatted += arrayToString((object[])obj);
					}
					else
					{
						formatted = formatted + " '" + obj.ToString() + "'";
					}
				}
				else
				{
					formatted += " NULL";
				}
			}

			formatted += " }";

			return formatted;
		}

		/// <summary>
		/// Read the data from a binary reader
		/// </summary>
		/// <param name="reader">Binary stream reader</param>
		/// <param name="recordPosition">Position in the stream where the record stats</param>
		public void Read(BinaryReader reader, long recordPosition)
		{
			// The stream is repositioned for each field, so fields can be read in any order.
			reader.BaseStream.Position = recordPosition + descriptor.GetFieldOffset();
			byte[] buffer = reader.ReadBytes(descriptor.GetFieldLength());
			setOriginalValue(buffer);
		}

		/// <summary>
		/// Write a new value to the writer
		/// </summary>
		/// <param name="writer">Binary writer</param>
		/// <param name="recordPosition">Starting position of the record</param>
		/// <returns></returns>
		public void Write(BinaryWriter writer, long recordPosition)
		{
			if (HasChanged())
			{
				writer.BaseStream.Position = recordPosition + descriptor.GetFieldOffset();

				// special handling for memo data and general fields
				if (descriptor.GetFieldType().Equals("M"))
				{
					// For memo fields the memo file returns the bytes that go into the record, not
					// the memo text.
					byte[] buffer = descriptor.GetMemoFile().WriteMemo(memoPointer, GetNewValue());
					writer.Write(buffer);
				}
				else
				{
					byte[] data = getDBaseValue();
					writer.Write(data);
				}
			}
		}

		public DBaseFieldDescriptor GetFieldDescription()
		{
			return descriptor;
		}

		/// <summary>
		/// Get the value in the format for dBASE files
		/// </summary>
		/// <returns></returns>
		private byte[] getDBaseValue()
		{
			// The output is always exactly the field length, whatever the value's length.
			byte[] dbValue = new byte[descriptor.GetFieldLength()];

			object val = GetNewValue();

			if (val != null && !val.ToString().Trim().Equals(""))
			{
				string value = "";

				if(descriptor.GetFieldType().Equals("L"))
				{
					if((bool)val)
					{
						value = "T";
					}
					else
					{
						value = "F";
					}
				}
				else if(descriptor.GetFieldType().Equals("D"))
				{
					value = ((DateTime)val).ToString("yyyyMMdd");
				}
				else
				{
					value = Convert.ToString(val, CultureInfo.InvariantCulture);
				}

				// Values are left-aligned and padded with spaces; longer values are cut to the
				// field length.
				Array.Copy(DBaseDataParser.StringToByteArray( value.PadRight(descriptor.GetFieldLength()))
					,0,dbValue,0,descriptor.GetFieldLength());
			}
			else
			{
				// An empty value is written as all spaces (0x20), not zeros.
				for (int i = 0; i < dbValue.Length; i++)
				{
					dbValue[i] = 0x20;
				}
			}

			return dbValue;
		}
	}
}
