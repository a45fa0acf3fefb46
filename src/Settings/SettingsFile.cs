using System;
using System.Data;

namespace NetExamClient.Settings
{
    /// <summary>
    ///     Файл настроек подключения: одна таблица Settings, хранится в XML
    /// </summary>
    public class SettingsFile : DataSet
    {
        public SettingsFile()
        {
            // DataSetName is the root element of the XML; it follows the class name, so renaming
            // the class changes the file format.
            DataSetName = nameof(SettingsFile);
            // The table must belong to the set before ReadXml, or the rows in the file are not
            // loaded into it.
            Tables.Add(Settings);
        }

        public SettingsDataTable Settings { get; } = new SettingsDataTable();

        public class SettingsDataTable : TypedTableBase<SettingsRow>
        {
            public SettingsDataTable()
            {
                TableName = "Settings";
                // Column names follow the row property names, so renaming a property renames its
                // XML element.
                Columns.Add(nameof(SettingsRow.ServerName), typeof(string));
                Columns.Add(nameof(SettingsRow.Port), typeof(int));
                Columns.Add(nameof(SettingsRow.WorkPlaceNum), typeof(int));
                Columns.Add(nameof(SettingsRow.RunAutomatically), typeof(bool));
            }

            /// <summary>
            /// An index past the last row throws IndexOutOfRangeException, for example when the
            /// file has no row.
            /// </summary>
            public SettingsRow this[int index] => (SettingsRow)Rows[index];

            public SettingsRow AddSettingsRow(string serverName, int port, int workPlaceNum, bool runAutomatically)
            {
                var row = (SettingsRow)NewRow();
                // The values must follow the column order above: ServerName, Port, WorkPlaceNum,
                // RunAutomatically.
                row.ItemArray = new object[] {serverName, port, workPlaceNum, runAutomatically};
                Rows.Add(row);
                return row;
            }

            protected override Type GetRowType() => typeof(SettingsRow);

            /// <summary>
            /// NewRow and ReadXml build rows through this method; the casts to SettingsRow rely on
            /// it.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new SettingsRow(builder);
        }

        public class SettingsRow : DataRow
        {
            internal SettingsRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string ServerName
            {
                // A column that is missing from the file reads as DBNull, and the cast then throws
                // InvalidCastException.
                get => (string)this[nameof(ServerName)];
                set => this[nameof(ServerName)] = value;
            }

            public int Port
            {
                get => (int)this[nameof(Port)];
                set => this[nameof(Port)] = value;
            }

            public int WorkPlaceNum
            {
                get => (int)this[nameof(WorkPlaceNum)];
                set => this[nameof(WorkPlaceNum)] = value;
            }

            public bool RunAutomatically
            {
                get => (bool)this[nameof(RunAutomatically)];
                set => this[nameof(RunAutomatically)] = value;
            }
        }
    }
}
