using System;


namespace xBase
{
    /// <summary>
    /// VTable is an extension of the DBaseTable class that uses a VMemoFile for its memo fields
    /// </summary>
    public class VTable : DBaseTable
    {
        /// <summary>
        /// Uses a VMemoFile, which is opened and closed together with the table.
        /// </summary>
        public VTable(String tableName,  String path) : base(tableName, path)
        {
            setMemoFile(new VMemoFile(tableName, path));
        }
    }
}
