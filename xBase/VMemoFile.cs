using System;
using System.Text;
using System.IO;

namespace xBase
{
    public class VMemoFile : DBaseMemoFile
    {
        // VMemo field types
        private const int TYPE_NIL = 0x00;
        private const int TYPE_STRING_ARRAY = 0x07; // 7
        private const int TYPE_ARRAY = 0x0c;    // 12
        private const int TYPE_DATE = 0x0e;    // 14
        private const int TYPE_SIGNED_NUMERIC = 0x0f;    // 15
        private const int TYPE_INT_SHORT_POSATIVE = 0x11;    // 17
        private const int TYPE_INT_SHORT_NEGATIVE = 0x12;    // 18
        private const int TYPE_INT_LONG_NEGATIVE = 0x13;    // 19
        private const int TYPE_INT_LONG_POSATIVE = 0x14;    // 20
        private const int TYPE_STRING_NULL = 0x18;    // 24
        private const int TYPE_BOOLEAN_TRUE = 0x19;    // 25
        private const int TYPE_BOOLEAN_FALSE = 0x1a;    // 26

        private bool memoDBVFileExists;
        private bool memoDBTFileExists;
        /// <summary>
        /// Shared cursor for parseArrayData and its nested calls, reset by ParseMemoData before
        /// each array. Two parses on one instance must therefore never overlap.
        /// </summary>
        private long arrayPosCounter;  // used during parsing of array data


        public VMemoFile(string tableName, string dataPath)
            : base(tableName, dataPath)
        {
        }

        /// <summary>
        /// Parse memo header, overridden here to do the required
        /// vmemo header access via the DBF memo pointer length & offset.
        /// </summary>
        protected override void parseHeader(byte[] dbByteData)
        {
            // parse the memo Header
            //
            headerNextFreeBlock = DBaseDataParser.ByteArrayToLong(dbByteData, 0, 3);
            // The block size is taken from bytes 6-7 of the header.
            headerBlockSize = DBaseDataParser.ByteArrayToLong(dbByteData, 6, 2);

        }

        /// <summary>
        /// Parse the DBT memo header, overridden here to do the required
        /// Fixed Length block addressing.
        /// </summary>
        protected override void parseDBTHeader(byte[] dbByteData)
        {
            // parse the DBT Header
            //
            headerDBTRecords = DBaseDataParser.ByteArrayToLong(dbByteData, 0, 3);
            // This value scales block numbers in GetDBTMemoOffset.
            headerDBTRecordSize = DBaseDataParser.ByteArrayToLongRightZero(dbByteData, 20, 2);
        }

        /// <summary>
        /// Locate the memo file: a .dbv file is preferred, a .dbt file
        /// is used otherwise.  Returns an empty string if neither exists.
        /// </summary>
        protected override string getMemoPath()
        {
            string dbvPath = dataPath + "\\" + tableName + ".dbv";
            string dbtPath = dataPath + "\\" + tableName + ".dbt";

            // The .dbv file wins when both files exist, and the flags then select the .dbv pointer
            // format in ReadMemo.
            if (File.Exists(dbvPath))
            {
                memoDBVFileExists = true;
                memoDBTFileExists = false;
                return dbvPath;
            }

            if (File.Exists(dbtPath))
            {
                memoDBVFileExists = false;
                memoDBTFileExists = true;
                return dbtPath;
            }

            // When neither file exists, ReadMemo returns null because both flags are false.
            return string.Empty;
        }

        /// <summary>
        /// ReadMemo - Read memo data from memo file and returns it as an object
        /// 
        ///     many variations of memo structure
        /// </summary>
        public override object ReadMemo(byte[] pointerArray)
        {
            if (memoDBVFileExists)
            {
                object returnObject = null;

                long offset = this.GetMemoOffset(pointerArray);
                long length = this.GetMemoLength(pointerArray);

                // no data when offset is not positive
                if (offset > 0)
                {
                    // position on data section
                    // 6 = offset to memo data
                    byte[] data = readMemoBytes(offset + 6, length);

                    // Data may be shorter than requested when the file is truncated. Too short a
                    // buffer is then parsed as text rather than as an array.
                    returnObject = ParseMemoData(data, 0, data.Length);
                }

                return returnObject;
            }
            else if (memoDBTFileExists)
            {
                object returnObject = null;

                long offset = this.GetDBTMemoOffset(pointerArray);


                // no data when offset is not positive
                if (offset > 0)
                {
                    // read the lenght retrieved from the pointer
                    reader.BaseStream.Position = offset + 4;
                    // The memo length sits in bytes 4-5 of the block. A non-positive result
                    // returns null without reading further.
                    byte[] lengthData = reader.ReadBytes(2);
                    long length = this.GetDBTMemoLength(lengthData);

                    // position on data section
                    // memo chunk header = 6 bytes
                    if (length > 0)
                    {
                        byte[] data = readMemoBytes(offset + 6, length);

                        returnObject = ParseMemoData(data, 0L, data.Length);
                    }
                }
                return returnObject;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Read up to length bytes at the given position, limited to
        /// the data actually present in the memo file.
        /// </summary>
        private byte[] readMemoBytes(long position, long length)
        {
            long available = reader.BaseStream.Length - position;
            // Clamps to the bytes left in the file. With a stream length of 100, a position of 90
            // and a length of 20, 10 bytes are read. A position past the end gives an empty array.
            long count = Math.Max(0L, Math.Min(length, available));

            if (count == 0)
            {
                return new byte[0];
            }

            reader.BaseStream.Position = position;
            return reader.ReadBytes((int)count);
        }

        /// <summary>
        /// WriteMemo Method writes the supplied object out
        /// to the end of the memo file and returns the memo pointer.
        /// </summary>
        public override byte[] WriteMemo(byte[] pointerArray, object value)
        {
            BinaryWriter writer = null;
            long offset = 0;

            byte[] dataBytes = new byte[0];
            byte[] header = new byte[0];
            byte[] pointer = new byte[0];

            try
            {
                if (value != null)
                {

                    // FileMode.Open requires the memo file to exist already. FileShare.Read lets
                    // open readers keep reading during the append.
                    FileStream fs = File.Open(getMemoPath(), FileMode.Open, FileAccess.Write, FileShare.Read);
                    writer = new BinaryWriter(fs);

                    // memo data appended to end of memo file.
                    offset = writer.BaseStream.Length;
                    // The offset is taken before writing, so the pointer addresses the 6-byte
                    // header. ReadMemo adds 6 to skip it.
                    writer.BaseStream.Position = offset;

                    // convert memo value to raw bytes
                    dataBytes = this.ValueToByte(value);

                    // prepend raw data with header
                    header = buildHeader(dataBytes);

                    // build pointer to memo field
                    pointer = this.buildPointer(header, offset);

                    // write memo data
                    writer.Write(header);
                    writer.Write(dataBytes);


                }
                else
                {
                    // for nulls write out a blank
                    pointer = DBaseDataParser.StringToByteArray(" ".PadRight(10));
                }
            }
            catch (IOException e)
            {
                // Only IOException is wrapped. Other exceptions, such as File.Open rejecting an
                // empty path, propagate unchanged.
                throw new DBaseException("Cannot write to memo", e);
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
                writer = null;
            }

            // return memo pointer
            return pointer;
        }

        /// <summary>
        /// Required vFormat 6-byte memo header
        /// 
        /// 4-bytes for length of data
        /// 1-byte(0)
        /// 1-byte(3 or 7)  3 string memo type, 7 array memo type
        /// 
        /// 
        /// </summary>
        private byte[] buildHeader(byte[] rawData)
        {
            byte[] header = new byte[6];

            // 4-bytes for length of data
            Array.Copy(BitConverter.GetBytes(rawData.Length), 0, header, 0, 4);

            // 1-byte rt justified
            header[4] = 0x00;

            // message type (string / macro or array)
            if ((rawData.Length >= 3) && (rawData[0] == TYPE_STRING_ARRAY))
            {
                header[5] = TYPE_STRING_ARRAY;
            }
            else
            {
                header[5] = 3;
            }

            return header;
        }
        /// <summary>
        /// Build the DBF memo pointer which consists the data length
        /// and offset storage in the vformat memo file.
        /// </summary>
        private byte[] buildPointer(byte[] header, long offset)
        {
            byte[] pointer = new byte[10];
            // Only the low 4 bytes of the offset are copied, so a memo must start below 4 GB to be
            // addressed correctly.
            byte[] offsetBytes = BitConverter.GetBytes(offset);

            // copy header to pointer - bytes 0 thru 3
            Array.Copy(header, 0, pointer, 0, 4);

            // store offset of data in the memo file - bytes 4 thru 7
            Array.Copy(offsetBytes, 0, pointer, 4, 4);

            // 1 byte rt justified
            Array.Copy(header, 4, pointer, 8, 1);

            // mesg type
            Array.Copy(header, 5, pointer, 9, 1);

            return pointer;
        }

        protected override long getHeaderLength()
        {
            return 32;
        }

        protected override long getDBTHeaderLength()
        {
            // DBT data appended through fixed length blocks
            return 512;

        }

        /// <summary>
        /// Read the memo pointer from DBF and return file offset to the data
        /// </summary>
        public override long GetMemoOffset(byte[] pointerArray)
        {
            long offset = 0;
            // An all-blank pointer means no memo and gives offset 0.
            if (DBaseDataParser.ByteArrayToString(pointerArray, 0, 10).Trim().Equals("") == false)
            {
                offset = DBaseDataParser.ByteArrayToLong(pointerArray, 4, 4);
            }
            return offset;
        }

        /// <summary>
        /// Read the memo pointer from DBF and return the data length
        /// </summary>
        public override long GetMemoLength(byte[] pointerArray)
        {
            long length = 0;
            if (DBaseDataParser.ByteArrayToString(pointerArray, 0, 10).Trim().Equals("") == false)
            {
                length = DBaseDataParser.ByteArrayToLong(pointerArray, 0, 4);
            }
            return length;
        }

        public override long GetDBTMemoOffset(byte[] pointerArray)
        {
            long offset = 0;

            if (DBaseDataParser.ByteArrayToString(pointerArray, 0, 10).Trim().Equals("") == false)
            {
                try
                {
                    // Zero padding becomes spaces so Trim removes it. Any parse failure is treated
                    // as no memo and returns 0.
                    offset = long.Parse(Encoding.UTF7.GetString(pointerArray).Replace('\0', ' ').Trim());
                }
                catch
                {
                    return 0;
                }
            }

            // The pointer holds a block number, not a byte offset. For example, block 12 with a
            // 512-byte block size gives byte offset 6144. A zero block size also yields 0, meaning
            // no data.
            return offset * headerDBTRecordSize;
        }

        public override long GetDBTMemoLength(byte[] pointerArray)
        {
            // Example: a stored 20 gives 13. Stored values below 7 give a negative length, which
            // the DBT path treats as no data.
            return DBaseDataParser.ByteArrayToLong(pointerArray, 0, 2) - 7; 
        }
        /// <summary>
        /// Take a byte array of data and create either a single object
        /// if the data is a memo string, or an array of objects if the
        /// data is a memo array.
        /// </summary>
        private object ParseMemoData(byte[] dataArray, long dataOffset, long dataLength)
        {
            object dataObject = null;

            // is array??
            if (isMemoArray(dataArray, dataOffset + 1))
            {
                // reset the array reading counter
                arrayPosCounter = dataOffset + 1;
                dataObject = parseArrayData(dataArray);
            }
            else
            {
                dataObject = DBaseDataParser.ByteArrayToString(dataArray, dataOffset, dataLength);
            }

            return dataObject;
        }

        /// <summary>
        /// Convert a memo value to raw bytes; values are written as strings.
        /// </summary>
        private byte[] ValueToByte(object value)
        {
            // convert to raw string
            return DBaseDataParser.StringToByteArray(value.ToString());

        }


        /*
         *  Array Parsing Routines
         *  
         */
        private bool isMemoArray(byte[] data, long currentPos)
        {
            bool isArray = false;

            // At least currentPos + 3 bytes are needed, so shorter data is returned as text.
            if (data.Length > (currentPos + 2))
            {
                isArray = ((data[currentPos] == TYPE_STRING_ARRAY)
                          && (data[currentPos + 2] == 0));
            }

            return isArray;

        }

        private bool hasBytes(byte[] data, long count)
        {
            // Every element read is guarded by this check, so truncated data returns a partly
            // filled array whose missing elements stay null.
            return arrayPosCounter >= 0 && count >= 0 && arrayPosCounter + count <= data.Length;
        }

        private object[] parseArrayData(byte[] data)
        {
            if (!hasBytes(data, 3))
            {
                return new object[0];
            }

            // get the array's element count
            int size = data[arrayPosCounter + 1];

            object[] objectArray = new object[size];

            // the array starts at posCounter+3
            arrayPosCounter += 3;

            for (int pos = 0; pos < size; pos++)
            {
                if (!hasBytes(data, 1))
                {
                    return objectArray;
                }

                // get the element's data type identifier
                int headerByte = data[arrayPosCounter];

                // move on to the next data type identifier -> the length of the element
                arrayPosCounter++;

                switch (headerByte)
                {
                    case TYPE_ARRAY:
                        // Step back onto the 0x0c marker so the nested call finds its element
                        // count at arrayPosCounter + 1, as the top-level call does. Afterwards the
                        // counter continues just past the nested array.
                        arrayPosCounter--;
                        objectArray[pos] = parseArrayData(data);
                        break;
                    case TYPE_STRING_ARRAY:
                        if (!hasBytes(data, 1))
                        {
                            return objectArray;
                        }
                        // A string element is a length byte, one more byte, then the text. A
                        // 5-byte string advances the counter by 7.
                        int stringSize = data[arrayPosCounter];
                        if (!hasBytes(data, stringSize + 2))
                        {
                            return objectArray;
                        }
                        objectArray[pos] = DBaseDataParser.ByteArrayToString(data,
                            arrayPosCounter + 2, stringSize);
                        arrayPosCounter = arrayPosCounter + stringSize + 2;
                        break;
                    case TYPE_BOOLEAN_TRUE:
                        // Booleans carry no payload, so the counter does not move.
                        objectArray[pos] = true;
                        break;
                    case TYPE_BOOLEAN_FALSE:
                        objectArray[pos] = false;
                        break;
                    case TYPE_NIL:
                    case TYPE_STRING_NULL:
                        objectArray[pos] = null;
                        // Null elements consume one payload byte.
                        arrayPosCounter++;
                        break;
                    case TYPE_DATE:
                        if (!hasBytes(data, 4))
                        {
                            return objectArray;
                        }
                        int days = (int)DBaseDataParser.ByteArrayToLong(data,
                            arrayPosCounter, 4);
                        DateTime vFormatBaseDate = new DateTime(1, 1, 1);
                        // Days must be added before AddYears(-4713), because subtracting those
                        // years from 1/1/0001 first would go below DateTime.MinValue and throw
                        // ArgumentOutOfRangeException. The stored day count therefore has to reach
                        // past year 4713.
                        objectArray[pos] = vFormatBaseDate.AddDays(days).AddYears(-4713).AddDays(-39);
                        arrayPosCounter += 4;
                        break;
                    case TYPE_INT_LONG_NEGATIVE:
                        if (!hasBytes(data, 2))
                        {
                            return objectArray;
                        }
                        // A 2-byte value of 65524 gives -12.
                        objectArray[pos] = -65536 + (int)DBaseDataParser.ByteArrayToLong(data,
                            arrayPosCounter, 2);
                        arrayPosCounter += 2;
                        break;
                    case TYPE_INT_LONG_POSATIVE:
                        if (!hasBytes(data, 2))
                        {
                            return objectArray;
                        }
                        objectArray[pos] = (int)DBaseDataParser.ByteArrayToLong(data,
                            arrayPosCounter, 2);
                        arrayPosCounter += 2;
                        break;
                    case TYPE_INT_SHORT_NEGATIVE:
                        if (!hasBytes(data, 1))
                        {
                            return objectArray;
                        }
                        // A byte value of 254 gives -2.
                        objectArray[pos] = -256 + (int)DBaseDataParser.ByteArrayToLong(data,
                            arrayPosCounter, 1);
                        arrayPosCounter += 1;
                        break;
                    case TYPE_INT_SHORT_POSATIVE:
                        if (!hasBytes(data, 1))
                        {
                            return objectArray;
                        }
                        objectArray[pos] = (int)DBaseDataParser.ByteArrayToLong(data,
                            arrayPosCounter, 1);
                        arrayPosCounter += 1;
                        break;
                    case TYPE_SIGNED_NUMERIC:
                        if (!hasBytes(data, 10))
                        {
                            return objectArray;
                        }
                        byte[] numArray = new byte[8];
                        // The first 2 of the 10 payload bytes are skipped; the next 8 are read as
                        // a double in machine byte order.
                        Array.Copy(data, arrayPosCounter + 2, numArray, 0, 8);

                        objectArray[pos] = BitConverter.ToDouble(numArray, 0);

                        arrayPosCounter += 10;
                        break;
                }
            }

            return objectArray;
        }

    }
}
