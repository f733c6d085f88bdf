/*
 * Holds one record's field values in a table keyed by field name, along with the record's index
 * and a deleted flag. Fields are added one at a time with AddField, then fetched by name with
 * GetField or changed with UpdateField. Lookups upper-case the requested name, so a field can only
 * be found if its descriptor name was stored in upper case.
 */
using System;
using System.Collections;

namespace xBase
{
	/// <summary>
	/// Summary description for DbaseRecordData.
	/// </summary>
	public class DbaseRecordData
	{
		/// <summary>
		/// Keys are stored exactly as the descriptor gives them. Values are DBaseFieldData objects.
		/// </summary>
		private Hashtable fieldData;
		private long recordIndex;
		private long recordSize;
		private long dataStart;
		private bool isDeleted;

		public DbaseRecordData(long recordIndex, 
			long recordSize, long dataStart)
		{
			this.recordIndex = recordIndex;
			this.recordSize = recordSize;
			this.dataStart = dataStart;
			fieldData = new Hashtable();
		}

		public void AddField(DBaseFieldData field)
		{
			// Hashtable.Add throws ArgumentException if a field with the same name was already
			// added.
			fieldData.Add(field.GetFieldDescription().GetFieldName(), field);
		}

		public void SetDeleted(bool deleted)
		{
			this.isDeleted = deleted;
		}

		public bool GetDeleted()
		{
			return isDeleted;
		}

		// update the field info
		public void UpdateField(string fieldName, object fieldValue)
		{
			// Names are upper-cased, as in GetField; an unknown name is silently ignored.
			if(fieldData.ContainsKey(fieldName.ToUpper()))
			{
				((DBaseFieldData)fieldData[fieldName.ToUpper()])
					.SetNewValue(fieldValue);
			}
		}

		public Hashtable GetFields()
		{
			return fieldData;
		}

		public long GetRecordIndex()
		{
			return recordIndex;
		}

		public DBaseFieldData GetField(string fieldName)
		{
			DBaseFieldData field = null;

			// Unlike UpdateField, which does nothing for an unknown name, this throws a
			// DBaseException that carries the name as the caller passed it.
			if (fieldData.ContainsKey(fieldName.ToUpper()))
			{
				field = (DBaseFieldData) fieldData[fieldName.ToUpper()];
			}
			else
			{
				DBaseException exc = new DBaseException("Field does not exist");
				exc.SetFieldName(fieldName);
				throw exc;
			}
			return field;
		}

		public override string ToString()
		{
			string fieldText = "\r\n------------";
			fieldText += "\r\n Rec " + recordIndex.ToString() + " Del " + isDeleted.ToString();

			// Hashtable enumeration order doesn't follow the order the fields were added, so the
			// listed field order can vary.
			foreach (DictionaryEntry entry in fieldData)
			{
				DBaseFieldData field = (DBaseFieldData) entry.Value;
				fieldText = fieldText + "\r\n  - " + field.ToString();
			}
			return fieldText;
		}
	}
}
