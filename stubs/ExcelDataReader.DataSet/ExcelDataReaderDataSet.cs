// Stand-in for the ExcelDataReader.DataSet package (AsDataSet and its configuration classes),
// which no registry here serves; only what DocumentProcessor calls.
using System;
using System.Data;

namespace ExcelDataReader
{
    public class ExcelDataTableConfiguration
    {
        public bool UseHeaderRow { get; set; }
    }

    public class ExcelDataSetConfiguration
    {
        public Func<IExcelDataReader, ExcelDataTableConfiguration>? ConfigureDataTable { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        /// <summary>
        /// Reads every sheet into one DataTable named after the sheet; cells keep the reader's values.
        /// </summary>
        public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration? configuration = null)
        {
            var dataSet = new DataSet();
            reader.Reset();
            do
            {
                var tableConfig = configuration?.ConfigureDataTable?.Invoke(reader) ?? new ExcelDataTableConfiguration();
                var table = new DataTable(reader.Name);
                bool headerPending = tableConfig.UseHeaderRow;
                while (reader.Read())
                {
                    // Every column here is typed object, unlike ExcelDataReader.DataSet, whose
                    // default configuration gives a column the type of its values when they all
                    // share one.
                    while (table.Columns.Count < reader.FieldCount)
                        table.Columns.Add("Column" + table.Columns.Count, typeof(object));

                    if (headerPending)
                    {
                        headerPending = false;
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            var name = Convert.ToString(reader.GetValue(i));
                            if (!string.IsNullOrEmpty(name) && !table.Columns.Contains(name))
                                table.Columns[i].ColumnName = name;
                        }
                        continue;
                    }

                    var row = table.NewRow();
                    for (int i = 0; i < reader.FieldCount; i++)
                        row[i] = reader.GetValue(i) ?? DBNull.Value;
                    table.Rows.Add(row);
                }
                dataSet.Tables.Add(table);
            } while (reader.NextResult());
            return dataSet;
        }
    }
}
