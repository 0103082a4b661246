// A replacement for ExcelDataReader.DataSet's ExcelDataTableConfiguration, written from the callers.

namespace ExcelDataReader
{
    /// <summary>
    /// Options for one sheet's table.
    /// </summary>
    public class ExcelDataTableConfiguration
    {
        /// <summary>
        /// When true, the first record names the columns and is not a row.
        /// When false (the default), columns are named Column0, Column1, ...
        /// </summary>
        public bool UseHeaderRow { get; set; }
    }
}
