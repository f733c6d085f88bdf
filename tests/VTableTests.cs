/*
 * Writes small tables with TableFiles into a fresh temporary folder, opens them through VTable and
 * checks reading, memo lookup, indexing, text conversion, writing and error messages. xUnit builds
 * a new instance for each fact, so every fact gets its own folder, and Dispose restores the
 * culture and deletes that folder. Each table must be opened with OpenFile before it is read.
 * Write tests close and reopen the table to show that their changes reached the files.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using xBase;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Each job of a VTable, on tables written to a folder of the test's own.
	/// </summary>
	public class VTableTests : IDisposable
	{
		/// <summary>
		/// The folder name is a new GUID for each instance, so tables written by one fact never
		/// collide with another's; Dispose removes the folder recursively.
		/// </summary>
		private string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
		/// <summary>
		/// The culture is captured before any fact changes it (UpdatesARecord switches to de-DE),
		/// so Dispose can put it back for later tests.
		/// </summary>
		private CultureInfo culture = CultureInfo.CurrentCulture;

		public void Dispose()
		{
			CultureInfo.CurrentCulture = culture;
			Directory.Delete(folder, true);
		}

		/// <summary>
		/// CUSTOMER: Alice, Bob (deleted) and alice with blank N, D, L and memo fields.
		/// </summary>
		private VTable OpenCustomers()
		{
			// The memo file is written first because its 10-character pointers are appended to the
			// record text, filling the 10-byte NOTES field.
			string[] notes = TableFiles.WriteDbv(Path.Combine(folder, "CUSTOMER.dbv"),
				TableFiles.Bytes("Alice likes long memo text here"), TableFiles.Bytes("short"));
			// Each record is 39 characters: a deletion flag, then NAME 10, AGE 3, PRICE 6, BORN 8,
			// ACTIVE 1 and NOTES 10. The third record pads " alice" to 39, so every field after
			// NAME is spaces.
			TableFiles.WriteTable(Path.Combine(folder, "CUSTOMER.dbf"), 0x83,
				new string[] { "NAME C 10 0", "AGE N 3 0", "PRICE N 6 2", "BORN D 8 0", "ACTIVE L 1 0", "NOTES M 10 0" },
				" Alice      30 12.5019900115T" + notes[0],
				"*Bob        45  3.2520000229F" + notes[1],
				" alice".PadRight(39));
			return Open("CUSTOMER");
		}

		private VTable Open(string tableName)
		{
			VTable table = new VTable(tableName, folder);
			table.OpenFile();
			return table;
		}

		/// <summary>
		/// The values of the named fields, by default all six of CUSTOMER.
		/// </summary>
		private static object[] Values(DbaseRecordData record, params string[] names)
		{
			// With no names given, the six CUSTOMER fields are used in the order the expected
			// arrays list them.
			if (names.Length == 0)
			{
				names = new string[] { "NAME", "AGE", "PRICE", "BORN", "ACTIVE", "NOTES" };
			}
			return names.Select(name => record.GetField(name).GetValue()).ToArray();
		}

		[Fact]
		public void DescribesTheTable()
		{
			VTable table = OpenCustomers();
			Assert.Equal(3, table.RecordCount());
			Assert.Equal(6, table.GetFieldDescriptors().Count);
			string text = table.ToString();
			Assert.Contains("\r\n - NAME , Character , 10.0", text);
			Assert.Contains("\r\n - PRICE , Numeric , 6.2", text);
			Assert.Contains("\r\n - NOTES , Memo , 10.0", text);
			Assert.Contains("Records : 3", text);
			// The header bytes 124, 1, 31 give year 1900 + 124, January 31; the expected text uses
			// the current culture's date format.
			Assert.Contains("Last updated : " + new DateTime(2024, 1, 31), text);
			Assert.Contains("DB Type : FoxBASE+/dBASE III PLUS, with memo", text);
			table.CloseFile();

			// Opening a table with no .dbf is expected not to throw, and it yields zero records
			// and an empty record.
			VTable missing = Open("MISSING");
			Assert.Equal(0, missing.RecordCount());
			Assert.Empty(missing.ReadRecord(0).GetFields());
		}

		[Fact]
		public void ReadsRecordsIntoTypedValues()
		{
			VTable table = OpenCustomers();
			DbaseRecordData alice = table.ReadRecord(0);
			Assert.False(alice.GetDeleted());
			Assert.Equal("Alice", alice.GetField("name").GetValue());
			Assert.Equal(30, alice.GetField("Age").GetValue());
			Assert.Equal(12.5, alice.GetField("PRICE").GetValue());
			Assert.Equal(new DateTime(1990, 1, 15), alice.GetField("BORN").GetValue());
			Assert.Equal(true, alice.GetField("ACTIVE").GetValue());
			Assert.Equal("Alice likes long memo text here", alice.GetField("NOTES").GetValue());

			Assert.True(table.ReadRecord(1).GetDeleted());
			Assert.Equal(false, table.ReadField(1, "active").GetValue());
			Assert.Equal("short", table.ReadField(1, "NOTES").GetValue());

			// Blank fields are expected to read as null, and NAME comes back without its trailing
			// padding.
			DbaseRecordData blank = table.ReadRecord(2);
			Assert.Equal(new object[] { "alice", null, null, null, null, null },
				Values(blank));

			// The message upper-cases the field name and names the table and record.
			DBaseException e = Assert.Throws<DBaseException>(() => table.ReadField(2, "colour"));
			Assert.Equal("Field not found\r\n Table =\tCUSTOMER\r\n Field =\tCOLOUR\r\n Record =\t2", e.GetMessage());

			// A 12-digit numeric value does not fit an int, so the test expects a long.
			TableFiles.WriteTable(Path.Combine(folder, "BIG.dbf"), 0x03, new string[] { "COUNT N 12 0" }, "  12345678901");
			Assert.Equal(12345678901L, Open("BIG").ReadField(0, "COUNT").GetValue());
		}

		[Fact]
		public void ReadsMemoTextFromADbtFile()
		{
			// The first record's memo field holds block number 1, right-aligned in 10 characters.
			// The second record's blank memo field is expected to read as null.
			TableFiles.WriteTable(Path.Combine(folder, "NOTE.dbf"), 0x83, new string[] { "TEXT M 10 0" },
				" " + "1".PadLeft(10), " ".PadRight(11));
			byte[] dbt = new byte[1024];
			dbt[21] = 2;
			dbt[512 + 4] = 12 + 7;
			TableFiles.Bytes("memo in .dbt").CopyTo(dbt, 512 + 6);
			File.WriteAllBytes(Path.Combine(folder, "NOTE.dbt"), dbt);

			VTable table = Open("NOTE");
			Assert.Equal("memo in .dbt", table.ReadRecord(0).GetField("TEXT").GetValue());
			Assert.Null(table.ReadRecord(1).GetField("TEXT").GetValue());
		}

		[Fact]
		public void ReadsAMemoArrayFromADbvFile()
		{
			byte[] array = new byte[] { 0, 0x07, 10, 0, 0x07, 2, 0, (byte)'h', (byte)'i', 0x0c, 1, 0, 0x19, 0x19, 0x1a,
				0x00, 0, 0x11, 5, 0x12, 254, 0x13, 0xd4, 0xfe, 0x14, 0x2c, 0x01, 0x0f, 0, 0 }
				.Concat(BitConverter.GetBytes(2.5)).ToArray();
			string[] pointers = TableFiles.WriteDbv(Path.Combine(folder, "LIST.dbv"), array);
			TableFiles.WriteTable(Path.Combine(folder, "LIST.dbf"), 0x83, new string[] { "ITEMS M 10 0" }, " " + pointers[0]);

			// One memo entry is expected to come back as an object array, with a nested array
			// among its values.
			Assert.Equal(new object[] { "hi", new object[] { true }, true, false, null, 5, -2, -300, 300, 2.5 },
				(object[])Open("LIST").ReadRecord(0).GetField("ITEMS").GetValue());
		}

		[Fact]
		public void FindsRecordsByIndexKey()
		{
			VTable table = OpenCustomers();
			table.SetIndexField("name");
			table.BuildIndex();
			// The key is trimmed and matched regardless of case. Both records 0 and 2 hold
			// "alice", and the earlier record is expected. Deleted Bob is still indexed.
			Assert.Equal(0, table.FindRecord(" alice "));
			Assert.Equal(1, table.FindRecord("Bob"));
			Assert.Equal(-1, table.FindRecord("Carol"));
		}

		[Fact]
		public void IndexesFieldsThatAreBlankInARecord()
		{
			VTable table = OpenCustomers();
			// The key joins the field values in the given order, with booleans written as True or
			// False. Record 2's blank ACTIVE adds nothing, so its key is just "alice".
			table.SetIndexField(new string[] { "Name", "ACTIVE" });
			table.BuildIndex();
			Assert.Equal(0, table.FindRecord("AliceTrue"));
			Assert.Equal(1, table.FindRecord("BOBFALSE"));
			Assert.Equal(2, table.FindRecord("alice"));
		}

		[Fact]
		public void UpdatesARecord()
		{
			// German culture makes "01.02.1991" parse as 1 February 1991. Reading 3.75 back shows
			// the stored number does not take the culture's decimal comma.
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			VTable table = OpenCustomers();
			DbaseRecordData record = table.ReadRecord(1);
			record.UpdateField("Name", "Robert");
			record.UpdateField("price", 3.75);
			record.GetField("age").SetNewValue(46);
			record.GetField("BORN").StringToFieldData("01.02.1991");
			record.GetField("NOTES").SetNewValue("a new memo for Bob");
			// WriteRecord stores the whole record at its number, and WriteField then changes only
			// ACTIVE in that record.
			table.WriteRecord(record);
			DBaseFieldData active = table.ReadField(1, "ACTIVE");
			active.SetNewValue(true);
			table.WriteField(active, 1);

			// The first pass checks the open table. The second checks again after a close and
			// reopen, and also checks that record 0's price and memo survived Bob's longer memo.
			for (int pass = 0; pass < 2; pass++)
			{
				DbaseRecordData bob = table.ReadRecord(1);
				Assert.Equal(new object[] { "Robert", 46, 3.75, new DateTime(1991, 2, 1), true, "a new memo for Bob" },
					Values(bob));
				Assert.Equal(12.5, table.ReadField(0, "PRICE").GetValue());
				Assert.Equal("Alice likes long memo text here", table.ReadField(0, "NOTES").GetValue());
				table.CloseFile();
				table.OpenFile();
			}
		}

		[Fact]
		public void AppendsARecord()
		{
			VTable table = OpenCustomers();
			// Record number -1 makes WriteRecord append, which the later count of 4 confirms.
			// ReadField(-1, name) gives an empty field for each descriptor.
			DbaseRecordData record = new DbaseRecordData(-1, 0, 0);
			foreach (DBaseFieldDescriptor descriptor in table.GetFieldDescriptors())
			{
				record.AddField(table.ReadField(-1, descriptor.GetFieldName()));
			}
			record.UpdateField("NAME", "Carol");
			record.UpdateField("AGE", 52);
			record.UpdateField("BORN", new DateTime(1972, 12, 24));
			record.UpdateField("ACTIVE", false);
			record.UpdateField("NOTES", "Carol's memo");
			table.WriteRecord(record);
			table.CloseFile();

			table = Open("CUSTOMER");
			Assert.Equal(4, table.RecordCount());
			DbaseRecordData carol = table.ReadRecord(3);
			Assert.False(carol.GetDeleted());
			// PRICE was never set, so it stays blank and reads as null.
			Assert.Equal(new object[] { "Carol", 52, null, new DateTime(1972, 12, 24), false, "Carol's memo" },
				Values(carol));
		}

		[Fact]
		public void ConvertsTextToFieldValues()
		{
			VTable table = OpenCustomers();
			Func<string, string, object> convert = (name, text) =>
			{
				DBaseFieldData field = table.ReadField(-1, name);
				field.StringToFieldData(text);
				return field.GetNewValue();
			};
			Assert.Equal("Dora", convert("NAME", "Dora"));
			Assert.Equal(12.5, convert("PRICE", "12.5"));
			// Text that is not a number converts to 0, while whitespace converts to null.
			Assert.Equal(0, convert("AGE", "twelve"));
			Assert.Null(convert("AGE", "  "));
			Assert.Equal(new DateTime(2024, 1, 31), convert("BORN", "31.01.2024"));
			// An unparseable date falls back to 1 January 1900, whereas an invalid logical value
			// throws.
			Assert.Equal(new DateTime(1900, 1, 1), convert("BORN", "someday"));
			Assert.Equal(true, convert("ACTIVE", "True"));
			Assert.Equal(false, convert("ACTIVE", "False"));
			Assert.Equal("{'a', 'b'}", convert("NOTES", "{'a', 'b'}"));

			DBaseException e = Assert.Throws<DBaseException>(() => convert("ACTIVE", "maybe"));
			Assert.Equal("Format exception [maybe] for type L", e.Message);
			// Message stays short, and GetMessage(true, false) adds the field context.
			Assert.Contains("Field =\tACTIVE", e.GetMessage(true, false));
		}

		[Fact]
		public void RemovesAFieldFromTheRecordLayout()
		{
			VTable table = OpenCustomers();
			// Once PRICE is removed from the layout, reads omit it while the other fields still
			// decode correctly.
			table.RemoveFieldDescriptor("PRICE");
			DbaseRecordData bob = table.ReadRecord(1);
			Assert.False(bob.GetFields().ContainsKey("PRICE"));
			Assert.Equal(new object[] { "Bob", 45, new DateTime(2000, 2, 29), false, "short" },
				Values(bob, "NAME", "AGE", "BORN", "ACTIVE", "NOTES"));
		}

		[Fact]
		public void ReportsAWriteToAMissingTable()
		{
			VTable table = Open("MISSING");
			// The empty record read from a missing table cannot be written. GetMessage(true, true)
			// adds the table, the record and the inner exception text, which names the .dbf path.
			DBaseException e = Assert.Throws<DBaseException>(() => table.WriteRecord(table.ReadRecord(0)));
			Assert.Equal("Cannot write to table", e.Message);
			string message = e.GetMessage(true, true);
			Assert.Contains("\r\n Table =\tMISSING\r\n Record =\t0\r\n Exception = \t", message);
			Assert.Contains("MISSING.dbf", message);
		}
	}
}
