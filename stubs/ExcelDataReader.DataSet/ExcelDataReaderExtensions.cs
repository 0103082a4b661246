// A replacement for ExcelDataReader.DataSet's AsDataSet extension, written from the callers.

using System;
using System.Collections.Generic;
using System.Data;

namespace ExcelDataReader
{
    /// <summary>
    /// Turns the sheets of an <see cref="IExcelDataReader"/> into a <see cref="DataSet"/>.
    /// </summary>
    public static class ExcelDataReaderExtensions
    {
        /// <summary>
        /// Reads every sheet into one DataTable named after the sheet. Columns are typed
        /// object, a null cell is DBNull.Value, and a table has as many columns as the
        /// widest record of its sheet.
        /// </summary>
        public static DataSet AsDataSet(this IExcelDataReader self, ExcelDataSetConfiguration configuration = null)
        {
            if (self == null)
            {
                throw new ArgumentNullException(nameof(self));
            }

            DataSet dataSet = new DataSet();
            self.Reset();

            do
            {
                ExcelDataTableConfiguration tableConfiguration = null;
                if (configuration != null && configuration.ConfigureDataTable != null)
                {
                    tableConfiguration = configuration.ConfigureDataTable(self);
                }

                bool useHeaderRow = tableConfiguration != null && tableConfiguration.UseHeaderRow;
                DataTable table = ReadSheet(self, useHeaderRow);
                table.TableName = UniqueTableName(dataSet, self.Name);
                dataSet.Tables.Add(table);
            }
            while (self.NextResult());

            return dataSet;
        }

        private static DataTable ReadSheet(IExcelDataReader reader, bool useHeaderRow)
        {
            List<object[]> records = new List<object[]>();
            int width = 0;

            while (reader.Read())
            {
                int count = reader.FieldCount;
                object[] values = new object[count];
                for (int i = 0; i < count; i++)
                {
                    values[i] = reader.GetValue(i);
                }

                records.Add(values);
                if (count > width)
                {
                    width = count;
                }
            }

            DataTable table = new DataTable();
            int first = 0;
            string[] names = new string[width];

            if (useHeaderRow && records.Count > 0)
            {
                object[] header = records[0];
                HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < width; i++)
                {
                    string name = i < header.Length && header[i] != null ? Convert.ToString(header[i]) : null;
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        name = "Column" + i;
                    }

                    names[i] = MakeUnique(name, used);
                }

                first = 1;
            }
            else
            {
                for (int i = 0; i < width; i++)
                {
                    names[i] = "Column" + i;
                }
            }

            for (int i = 0; i < width; i++)
            {
                table.Columns.Add(names[i], typeof(object));
            }

            table.BeginLoadData();
            for (int r = first; r < records.Count; r++)
            {
                object[] values = records[r];
                object[] row = new object[width];
                for (int i = 0; i < width; i++)
                {
                    object value = i < values.Length ? values[i] : null;
                    row[i] = value ?? DBNull.Value;
                }

                table.Rows.Add(row);
            }

            table.EndLoadData();
            return table;
        }

        private static string MakeUnique(string name, HashSet<string> used)
        {
            string candidate = name;
            int suffix = 1;
            while (used.Contains(candidate))
            {
                candidate = name + "_" + suffix;
                suffix++;
            }

            used.Add(candidate);
            return candidate;
        }

        private static string UniqueTableName(DataSet dataSet, string name)
        {
            string baseName = string.IsNullOrEmpty(name) ? "Table" : name;
            string candidate = baseName;
            int suffix = 1;
            while (dataSet.Tables.Contains(candidate))
            {
                candidate = baseName + "_" + suffix;
                suffix++;
            }

            return candidate;
        }
    }
}
