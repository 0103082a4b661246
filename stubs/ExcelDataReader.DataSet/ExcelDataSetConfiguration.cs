// A replacement for ExcelDataReader.DataSet's ExcelDataSetConfiguration, written from the callers.

using System;

namespace ExcelDataReader
{
    /// <summary>
    /// Options for <see cref="ExcelDataReaderExtensions.AsDataSet"/>.
    /// </summary>
    public class ExcelDataSetConfiguration
    {
        /// <summary>
        /// Gives the options of each sheet's table; null means the defaults.
        /// </summary>
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }
}
