using System;
using System.IO;

namespace xBase
{
	/// <summary>
	/// Class to handle memo entries to a dbase file
	/// </summary>
	public abstract class DBaseMemoFile
	{
		/// <summary>
		/// File stream variable
		/// </summary>
		protected BinaryReader reader;

		protected string tableName;
		protected string dataPath;

		protected long headerNextFreeBlock;
		protected long headerBlockSize;

		protected long headerDBTRecords;
		protected long headerDBTRecordSize;

		/// <summary>
		/// Type of the memo file found
		/// </summary>
		private bool memoDBVExists;
		private bool memoDBTExists;

		protected abstract void parseHeader(byte[] dbByteData);
		protected abstract void parseDBTHeader(byte[] dbByteData);

		protected abstract string getMemoPath();
		protected abstract long getHeaderLength();

		protected abstract long getDBTHeaderLength();
		public abstract object ReadMemo(byte[] pointerArray);
		public abstract byte[] WriteMemo(byte[] pointerArray, object value);

		public abstract long GetMemoOffset(byte[] pointerArray);
		public abstract long GetMemoLength(byte[] pointerArray);

		public abstract long GetDBTMemoOffset(byte[] pointerArray);
		public abstract long GetDBTMemoLength(byte[] pointerArray);

		/// <summary>
		/// Create the memo file object
		/// </summary>
		public DBaseMemoFile(string tableName, string dataPath)
		{
			this.tableName = tableName;
			this.dataPath = dataPath;
		}

		/// <summary>
		/// Open the data file
		/// </summary>
		public void OpenFile()
		{
			// The reader is opened once; calling again reuses it but reloads the header.
			if (Exists() && reader == null)
			{
				reader = new BinaryReader(File.Open(getMemoPath(),
					FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
			}

			// LoadHeader runs even without a memo file; it then does nothing, because both
			// existence flags stay false.
			LoadHeader();
		}

		/// <summary>
		/// Close the file
		/// </summary>
		public void CloseFile()
		{
			if (reader != null)
			{
				reader.Close();
				reader = null;
			}
		}

		/// <summary>
		/// Tests if the dbase memo file is present
		/// </summary>
		/// <returns></returns>
		public bool Exists()
		{
			string path = getMemoPath();

			// An empty path from the subclass means the table has no memo file.
			if (path == string.Empty)
			{
				return false;
			}

			if (File.Exists(path))
			{
				// Only .dbv and .dbt extensions count, whatever the case; any other existing file
				// is reported as missing.
				if (path.ToLower().EndsWith(".dbv"))
				{
					memoDBVExists = true;
					memoDBTExists = false;
					return true;
				}

				if (path.ToLower().EndsWith(".dbt"))
				{
					memoDBVExists = false;
					memoDBTExists = true;
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Parse the memo header
		/// </summary>
		private void LoadHeader()
		{
			// DBV takes priority; the flags come from the last Exists call.
			if (memoDBVExists)
			{
				reader.BaseStream.Position = 0;
				// The header length is cast to int for ReadBytes.
				byte[] buffer = reader.ReadBytes((int)getHeaderLength());
				parseHeader(buffer);
			}
			else
			if (memoDBTExists)
			{
				reader.BaseStream.Position = 0;
				byte[] buffer = reader.ReadBytes((int) getDBTHeaderLength());
				parseDBTHeader(buffer);
			}
		}

		/// <summary>
		/// The table name
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return tableName;
		}
	}
}
