using System;
using System.Collections;
using System.IO;


namespace xBase
{
    /// <summary>
    /// Abstract base for a dBASE/FoxPro table: the header and field layout are parsed once on open,
    /// then records and fields are read by seeking the shared reader to computed byte offsets.
    /// </summary>
    public abstract class DBaseTable
    {
        private String tableName;
        private String dataPath;

        private DBaseMemoFile memoFile;

        private Hashtable indexTable;
        private String[] indexFields;

        private ArrayList recordStructureArray;
        private Hashtable recordStructureHash;
        private ArrayList recordData;

        private BinaryReader reader;

        private byte[] headerBytes;
        private int headerFileType;
        private DateTime headerLastUpdate;
        private long headerRecords;
        private long headerDataOffset;
        private long headerRecordLength;
        private int headerTableFlag;
        private int headerCodePageMarker;
        /// <summary>
        /// The fixed 32-byte header and 32-byte field descriptors are set in the constructor; the
        /// descriptor area runs from headerLength to headerDataOffset.
        /// </summary>
        private int headerLength;
        private int recordStructureLength;
        /// <summary>
        /// Only shown in ToString; record offsets are taken from headerDataOffset.
        /// </summary>
        private int dataPostStructOffset;

        public DBaseTable(String tableName, String dataPath)
        {
            setTableName(tableName);
            setDataPath(dataPath);
            recordData = new ArrayList();
            recordStructureArray = new ArrayList();
            recordStructureHash = new Hashtable();
            indexTable = new Hashtable();
            headerLength = 32;
            recordStructureLength = 32;
            dataPostStructOffset = 2;
        }

        /// <summary>
        /// If the .dbf file is missing, no reader is opened and loadHeader does nothing, so the
        /// table keeps zero fields and zero records.
        /// </summary>
        public void OpenFile()
        {
            if (exists())
                try
                {
                    reader = new BinaryReader(File.Open(GetDBFPath(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                }
                catch (IOException e)
                {
                    DBaseException ex = new DBaseException("Error reading table", e);
                    ex.SetTableName(GetTableName());
                    throw ex;
                }

            // if the table has a memo file instance, open it up too
            if (memoFile != null)
            {
                memoFile.OpenFile();
            }

            // load the header...this can allow us to do things like find out how many records are available
            // and to determine how to structure the table's fields
            loadHeader();

        }

        /// <summary>
        /// Replaces any built index; BuildIndex must be called again before FindRecord can find
        /// anything.
        /// </summary>
        public void SetIndexField(String fieldName)
        {
            indexTable = new Hashtable();
            indexFields = new String[1];
            indexFields[0] = fieldName.ToUpper();
        }

        public void SetIndexField(String[] fieldNames)
        {
            indexTable = new Hashtable();
            indexFields = new String[fieldNames.Length];
            for (int i = 0; i < fieldNames.Length; i++)
            {
                indexFields[i] = fieldNames[i].ToUpper();
            }
        }

        /// <summary>
        /// Keys are the trimmed, upper-cased values of the index fields joined with no separator,
        /// so "AB"+"C" and "A"+"BC" both give the key "ABC" and only the first record keeps it.
        /// </summary>
        public void BuildIndex()
        {

            // Declared outside the try so the catch blocks can report which record failed.
            int i = 0;
            // lets hope we can go through the entire file
            if (reader != null)
            {
                try
                {
                    // Deleted records are indexed too, because the deleted marker is not checked
                    // here.
                    while (i < RecordCount())
                    {
                        String concatVal = "";
                        // concatenate all index Fields on to the index key string
                        foreach (String indexField in indexFields)
                        {
                            concatVal += Convert.ToString(ReadField(i, indexField).GetValue()).Trim().ToUpper();
                        }
                        // key values must be unquie, if there are duplicates we just ignore them
                        // this way we can always retreive the first one in the database file
                        if (!indexTable.Contains(concatVal))
                        {
                            indexTable.Add(concatVal, i);
                        }

                        i++;
                    }
                }
                catch (DBaseException e)
                {
                    e.SetTableName(GetTableName());
                    e.SetRecordIndex(i);
                    throw e;
                }
                catch (Exception e)
                {
                    DBaseException ex = new DBaseException("Unexpected error", e);
                    ex.SetTableName(GetTableName());
                    ex.SetRecordIndex(i);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Must call this method when finished with file
        /// </summary>
        public void CloseFile()
        {
            if (reader != null)
            {
                reader.Close();
                reader = null;
            }

            // if the table has a memo file instance, close it too
            if (memoFile != null)
            {
                memoFile.CloseFile();
            }
        }

        /// <summary>
        /// Returns -1 when the value is not a key. The lookup value is trimmed and upper-cased to
        /// match how BuildIndex stores keys. For a multi-field index, the caller must pass the
        /// joined key.
        /// </summary>
        public long FindRecord(String value)
        {
            long recordIndex = -1;
            value = value.Trim().ToUpper();
            if (indexTable.Contains(value))
            {
                Console.WriteLine(indexTable[value].GetType());            
                // BuildIndex stores the record number as a boxed int, so it must be unboxed as int
                // before it widens to long.
                recordIndex = (int)indexTable[value];
            }

            return recordIndex;
        }

        /// <summary>
        /// Returns the number of records in the dbase file
        /// </summary>
        public long RecordCount()
        {
            return headerRecords;
        }

        private void SetRecordCount(long recordCount)
        {
            this.headerRecords = recordCount;
        }

        /// <summary>
        /// The table's name, fields, record count, last update and type.
        /// </summary>
        public override String ToString()
        {
            String outStr = "**********************";
            outStr += "\r\n" + GetTableName();
            foreach (DBaseFieldDescriptor fieldDescriptor in recordStructureArray)
            {
                outStr += "\r\n - " + fieldDescriptor.ToString();
            }
            outStr += "\r\n Records : " + headerRecords.ToString();
            outStr += "\r\n Last updated : " + headerLastUpdate.ToString();
            outStr += "\r\n DB Type : " + dbTypeToString(headerFileType);
            outStr += "\r\n Data offset : " + dataPostStructOffset.ToString();
            outStr += "\r\n**********************";
            return outStr;
        }

        /// <summary>
        /// Used by this class to create DBaseFieldDescriptors for each Field found in the database file
        /// </summary>
        public void AddFieldDescriptor(String fieldName, String fieldType, long displacement, int length, int precision,
                                       int fieldFlags, long incrementNext, int incrementStep, long fieldOffset)
        {
            // Names are stored upper-cased in both the ordered list and the hash, so lookups
            // through the hash are case-insensitive. Hashtable.Add throws on a duplicate name.
            DBaseFieldDescriptor field = new DBaseFieldDescriptor(fieldName.ToUpper(), fieldType, displacement, length, precision,
                                                        fieldFlags, incrementNext, incrementStep, memoFile, fieldOffset);
            recordStructureArray.Add(field);
            recordStructureHash.Add(fieldName.ToUpper(), field);
        }

        public void RemoveFieldDescriptor(string fieldName)
        {
            foreach (DBaseFieldDescriptor fieldDescriptor in recordStructureArray)
            {
                // The name is upper-cased to match the stored name. The break is needed, because
                // removing from an ArrayList during foreach would make the next iteration throw.
                if (fieldDescriptor.GetFieldName().Equals(fieldName.ToUpper()))
                {
                    recordStructureArray.Remove(fieldDescriptor);
                    recordStructureHash.Remove(fieldName.ToUpper());
                    break;
                }
            }
        }

        public DbaseRecordData ReadRecord(long recordIndex)
        {
            // If no reader is open, this returns an empty record that has no fields and is not
            // marked deleted.
            DbaseRecordData dbaseRecord = new DbaseRecordData(recordIndex, headerRecordLength, headerDataOffset);

            //      let's hope we have a reader instance to work with
            if (reader != null)
            {
                try
                {
                    dbaseRecord.SetDeleted(this.ReadRecordDeletedFlag(recordIndex));

                    // start parsing field level information
                    foreach (DBaseFieldDescriptor fieldDescriptor in recordStructureArray)
                    {
                        dbaseRecord.AddField(ReadField(recordIndex, fieldDescriptor.GetFieldName()));
                    }
                }
                catch (DBaseException e)
                {
                    e.SetTableName(GetTableName());
                    e.SetRecordIndex(recordIndex);
                    throw e;
                }
                catch (Exception e)
                {
                    DBaseException ex = new DBaseException("Unexpected error", e);
                    ex.SetTableName(GetTableName());
                    ex.SetRecordIndex(recordIndex);
                    throw ex;
                }
            }
            return dbaseRecord;
        }

        private bool ReadRecordDeletedFlag(long recordIndex)
        {
            bool deleted = false;
            if (recordIndex >= 0)
            {
                reader.BaseStream.Position = getRecordOffset(recordIndex);
                // The first byte of every record is the deletion flag, where '*' means deleted.
                deleted = DBaseDataParser.ByteArrayToString(reader.ReadBytes(1), 0, 1).Trim().Equals("*");
            }
            return deleted;
        }

        /// <summary>
        /// Returns the data of a field for the record at the recordIndex provided (NOTE: field descriptors must be established BEFORE using this method)
        /// </summary>
        public DBaseFieldData ReadField(long recordIndex, String fieldName)
        {
            // A negative recordIndex returns field data tied to its descriptor without reading
            // anything, for example to fill a new record.
            DBaseFieldData fieldData = null;
            fieldName = fieldName.ToUpper();

            try
            {
                if (recordStructureHash.ContainsKey(fieldName))
                {
                    fieldData = new DBaseFieldData((DBaseFieldDescriptor)recordStructureHash[fieldName]);
                    if (recordIndex >= 0)
                    {
                        fieldData.Read(reader, getRecordDataOffset(recordIndex));
                    }
                }
                else
                {
                    throw new DBaseException("Field not found");
                }
            }
            catch (DBaseException e)
            {
                e.SetTableName(GetTableName());
                e.SetFieldName(fieldName);
                e.SetRecordIndex(recordIndex);
                throw e;
            }
            catch (Exception e)
            {
                DBaseException ex = new DBaseException("Unexpected error", e);
                ex.SetTableName(GetTableName());
                ex.SetFieldName(fieldName);
                ex.SetRecordIndex(recordIndex);
                throw ex;
            }
            return fieldData;
        }

        /// <summary>
        /// Each write opens its own writer. A record whose index is negative is appended after the
        /// last record, and then the record count in the header is bumped and rewritten.
        /// </summary>
        public void WriteRecord(DbaseRecordData record)
        {
            BinaryWriter writer = null;
            try
            {
                writer = new BinaryWriter(File.Open(GetDBFPath(), FileMode.Open, FileAccess.Write, FileShare.Read));

                foreach (DictionaryEntry field in record.GetFields())
                {
                    WriteField(writer, (DBaseFieldData)field.Value, record.GetRecordIndex());
                }

                if (record.GetRecordIndex() < 0)
                {
                    // This runs only after every field has been written, so if a field write fails
                    // the header count stays unchanged.
                    SetRecordCount(RecordCount() + 1);
                    writeHeader(writer);
                }

            }
            catch (IOException e)
            {
                DBaseException ex = new DBaseException("Cannot write to table", e);
                ex.SetTableName(tableName);
                ex.SetRecordIndex(record.GetRecordIndex());
                throw ex;
            }
            finally
            {
                if (writer != null)
                    writer.Close();
                writer = null;
            }

        }

        public void WriteField(DBaseFieldData field, long recordIndex)
        {
            BinaryWriter writer = null;
            try
            {
                writer = new BinaryWriter(File.Open(GetDBFPath(), FileMode.Open, FileAccess.Write, FileShare.Read));

                WriteField(writer, field, recordIndex);
            }
            catch (IOException e)
            {
                DBaseException ex = new DBaseException("Cannot write to table", e);
                ex.SetTableName(tableName);
                ex.SetRecordIndex(recordIndex);
                throw ex;
            }
            finally
            {
                if (writer != null)
                    writer.Close();
                writer = null;
            }
        }

        /// <summary>
        /// Offsets skip the one-byte deletion flag, so field.Write is positioned at the record's
        /// first data byte.
        /// </summary>
        private void WriteField(BinaryWriter writer, DBaseFieldData field, long recordIndex)
        {
            field.Write(writer, getRecordDataOffset(recordIndex));
        }

        private String GetDBFPath()
        {
            // Builds the path as dataPath\tableName.dbf with a hard-coded backslash separator.
            return GetDataPath() + "\\" + GetTableName() + ".dbf";
        }

        public String GetTableName()
        {
            return tableName;
        }

        protected String GetDataPath()
        {
            return dataPath;
        }

        public ArrayList GetFieldDescriptors()
        {
            return recordStructureArray;
        }

        private void setTableName(String tableName)
        {
            this.tableName = tableName;
        }

        private void setDataPath(String path)
        {
            dataPath = path;
        }

        protected void setMemoFile(DBaseMemoFile memoFile)
        {
            this.memoFile = memoFile;
        }

        private void loadHeader()
        {
            // make sure there is a file
            if (exists())
            {

                byte[] dbByteData;

                // load the 32 byte header
                // Header (32 bytes)
                // .Get a single byte into an int datatype to determine the filetype
                // .Get 3 bytes and convert to ints to get the date it was last updated
                // .Get 4byte unsigned integer for number of records in file
                // .Get 2byte integer for starting location of the data
                // .Get 2byte integer for size of each record
                // .empty 2 bytes
                // .Get single byte for Incomplete transaction flag
                // .Get single byte for header code page marker (0x03 for dBASE and 0x7B for dBASE IV)
                // .empty 2 bytes
                // .empty 12 bytes
                // .Get single byte for table flag
                // .empty 3 bytes
                try
                {
                    reader.BaseStream.Position = 0;
                    dbByteData = reader.ReadBytes(headerLength);
                    parseHeader(dbByteData);
                }
                catch (Exception e)
                {
                    DBaseException ex = new DBaseException("Error loading header", e);
                    ex.SetTableName(GetTableName());
                    throw ex;
                }

                // load all the dbf structure.  each (n) element represents one field in the structure
                // .a null terminated string containing the column(field) name
                // .an empty byte
                // .an ASCII letter denoting the type of field
                // .a 4 byte int containing the memory displacement of the field
                // .a single byte for the fieldlength
                // .a single byte for the precision level (only used for numerics)
                // .a single byte for field flags (see vfp help for xbase structure)
                // .4 byte integer containing next value in autoincrement
                // .single byte for autoincrement step value
                // .8 empty bytes
                try
                {
                    reader.BaseStream.Position = headerLength;
                    // The descriptor area is everything between the 32-byte header and the data
                    // start. For example, with headerDataOffset 296 this reads 264 bytes, which
                    // parseStructure walks as 8 descriptors of 32 bytes.
                    dbByteData = reader.ReadBytes((int)(headerDataOffset - headerLength));
                    parseStructure(dbByteData);
                }
                catch (Exception e)
                {
                    DBaseException ex = new DBaseException("Error loading structure", e);
                    ex.SetTableName(GetTableName());
                    throw ex;
                }

            }
        }

        /// <summary>
        /// Parses the headerBytes into a bunch more useable stuff
        /// </summary>
        private void parseHeader(byte[] dbByteData)
        {
            headerBytes = dbByteData;
            headerFileType = dbByteData[0];
            // Bytes 1 to 3 hold the year since 1900, the month and the day.
            headerLastUpdate = new DateTime(1900 + dbByteData[1], dbByteData[2], dbByteData[3]);
            // Bytes 4 to 7 hold the record count, bytes 8 to 9 the data start and bytes 10 to 11
            // the record length.
            headerRecords = DBaseDataParser.ByteArrayToLong(dbByteData, 4, 4);
            headerDataOffset = DBaseDataParser.ByteArrayToLong(dbByteData, 8, 2);
            headerRecordLength = DBaseDataParser.ByteArrayToLong(dbByteData, 10, 2);
            headerTableFlag = dbByteData[28];
            headerCodePageMarker = dbByteData[29];
        }

        private void writeHeader(BinaryWriter writer)
        {
            // If no header was ever loaded, a zeroed 32-byte header is written and only the record
            // count is filled in.
            if (headerBytes == null)
                headerBytes = new byte[headerLength];

            // update the number of records
            Array.Copy(DBaseDataParser.LongToByteArray(RecordCount()), 0, headerBytes, 4, 4);

            writer.BaseStream.Position = 0;
            writer.Write(headerBytes);
        }

        /// <summary>
        /// Parses the metadata bytes into a bunch of field descriptor objects
        /// </summary>
        private void parseStructure(byte[] dbByteData)
        {
            long byteCounter;
            long fieldOffset = 0;
            // A reopened table reads its fields anew.
            recordStructureArray.Clear();
            recordStructureHash.Clear();
            // Steps in 32-byte descriptors while a full descriptor fits, so any shorter tail such
            // as the 0x0D terminator (and any trailing bytes) is skipped.
            for (byteCounter = 0; byteCounter <= dbByteData.Length - recordStructureLength; byteCounter += recordStructureLength)
            {
                // all fields must be less than 10 characters in length and all upper case :(
                String fieldName = DBaseDataParser.ByteArrayToString(dbByteData, byteCounter, 10);
                String fieldType = DBaseDataParser.ByteArrayToString(dbByteData, byteCounter + 11, 1);
                long displacement = DBaseDataParser.ByteArrayToLong(dbByteData, byteCounter + 12, 4);
                int fieldLength = dbByteData[byteCounter + 16];
                int precision = dbByteData[byteCounter + 17];
                int fieldFlags = dbByteData[byteCounter + 18];
                long incrementNext = DBaseDataParser.ByteArrayToLong(dbByteData, byteCounter + 19, 4);
                int incrementStep = dbByteData[byteCounter + 23];

                AddFieldDescriptor(fieldName, fieldType, displacement, fieldLength, precision,
                                   fieldFlags, incrementNext, incrementStep, fieldOffset);

                // fieldOffset is each field's start within the record data, not counting the
                // deletion byte. For example, fields of length 10 and 8 get offsets 0 and 10.
                fieldOffset += fieldLength;
            }
        }

        /// <summary>
        /// Record size is taken from headerRecordLength, so records keep their place after a
        /// field descriptor is removed. For example, fields of length 10 and 8 give 1+10+8 = 19.
        /// </summary>
        private int getRecordByteSize()
        {
            return (int)headerRecordLength;
        }

        private long getRecordOffset(long recordIndex)
        {
            long offset = 0;
            if (recordIndex >= 0)
            {
                offset = headerDataOffset + recordIndex * getRecordByteSize();

            }
            else
            {
                // A negative index points to the first byte after the last record, which is where
                // an appended record is written.
                offset = headerDataOffset + (RecordCount() * getRecordByteSize());
            }
            return offset;
        }

        private long getRecordDataOffset(long recordIndex)
        {
            return getRecordOffset(recordIndex) + 1;
        }

        /// <summary>
        /// Determines if a dbase file is present
        /// </summary>
        private bool exists()
        {
            return File.Exists(GetDBFPath());
        }

        private String dbTypeToString(int type)
        {
            String typeDescription = "Unknown : " + type.ToString();
            switch (type)
            {
                case 2:
                    typeDescription = "FoxBase";
                    break;
                case 3:
                    typeDescription = "FoxBASE+/Dbase III plus, no memo";
                    break;
                case 48:
                    typeDescription = "Visual FoxPro";
                    break;
                case 49:
                    typeDescription = "Visual FoxPro, autoincrement enabled";
                    break;
                case 50:
                    typeDescription = "Visual FoxPro, Varchar, Varbinary, or Blob-enabled";
                    break;
                case 67:
                    typeDescription = "dBASE IV SQL table files, no memo";
                    break;
                case 99:
                    typeDescription = "dBASE IV SQL system files, no memo";
                    break;
                case 131:
                    typeDescription = "FoxBASE+/dBASE III PLUS, with memo";
                    break;
                case 139:
                    typeDescription = "dBASE IV with memo";
                    break;
                case 203:
                    typeDescription = "dBASE IV SQL table files, with memo";
                    break;
                case 245:
                    typeDescription = "FoxPro 2.x (or earlier) with memo";
                    break;
                case 251:
                    typeDescription = "FoxBASE";
                    break;
            }
            return typeDescription;
        }

    }
}
