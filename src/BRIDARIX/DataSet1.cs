/*
 * Builds a DataSet with one table, EventMember, which has an int EventId column and six string
 * columns, and hands out its rows as EventMemberRow objects so each column is read and written
 * through a typed property. The table's NewRowFromBuilder override is what makes every row it
 * creates an EventMemberRow. The string getters cast the raw cell value, so a null cell (DBNull)
 * throws InvalidCastException and must first be checked with the matching Is...Null method.
 */
using System.Collections;
using System.Data;

namespace BRIDARIX
{
    /// <summary>
    /// Typed DataSet of the EventMember templates read and written by the RTF conversion
    /// </summary>
    public class DataSet1 : DataSet
    {
        public DataSet1()
        {
            // The table has to be added here, because the EventMember property only looks it up by
            // name and never creates it.
            this.Tables.Add(new EventMemberDataTable());
        }

        public EventMemberDataTable EventMember
        {
            get
            {
                // The lookup uses the name passed to EventMemberDataTable's base constructor, and
                // the cast holds because the DataSet constructor added a table of that type under
                // this name.
                return (EventMemberDataTable)this.Tables["EventMember"];
            }
        }

        public class EventMemberDataTable : DataTable
        {
            public EventMemberDataTable() : base("EventMember")
            {
                this.Columns.Add("EventId", typeof(int));
                // These columns keep the default AllowDBNull, so a new row holds DBNull in each of
                // them until it is set.
                foreach (string column in new string[] { "Body", "ResoBody", "Agenda", "OtherwiseBody", "OtherwiseResoBody", "OtherwiseAgenda" })
                {
                    this.Columns.Add(column, typeof(string));
                }
            }

            public int Count
            {
                get
                {
                    return this.Rows.Count;
                }
            }

            /// <summary>
            /// DataTable itself offers no public GetEnumerator, so this method is what lets foreach
            /// run over the table by the language's pattern; a loop variable typed EventMemberRow
            /// gets each row cast from object.
            /// </summary>
            public IEnumerator GetEnumerator()
            {
                return this.Rows.GetEnumerator();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new EventMemberRow(builder);
            }
        }

        public class EventMemberRow : DataRow
        {
            internal EventMemberRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int EventId
            {
                // EventId has no setter, so it is only written through the row's indexer; a DBNull
                // value makes this cast throw as well.
                get { return (int)this["EventId"]; }
            }

            public string Body
            {
                get { return (string)this["Body"]; }
                set { this["Body"] = value; }
            }

            public string ResoBody
            {
                get { return (string)this["ResoBody"]; }
                set { this["ResoBody"] = value; }
            }

            public string Agenda
            {
                get { return (string)this["Agenda"]; }
                set { this["Agenda"] = value; }
            }

            public string OtherwiseBody
            {
                get { return (string)this["OtherwiseBody"]; }
                set { this["OtherwiseBody"] = value; }
            }

            public string OtherwiseResoBody
            {
                get { return (string)this["OtherwiseResoBody"]; }
                set { this["OtherwiseResoBody"] = value; }
            }

            public string OtherwiseAgenda
            {
                get { return (string)this["OtherwiseAgenda"]; }
                set { this["OtherwiseAgenda"] = value; }
            }

            public bool IsBodyNull() { return this.IsNull("Body"); }

            public bool IsResoBodyNull() { return this.IsNull("ResoBody"); }

            public bool IsAgendaNull() { return this.IsNull("Agenda"); }

            public bool IsOtherwiseBodyNull() { return this.IsNull("OtherwiseBody"); }

            public bool IsOtherwiseResoBodyNull() { return this.IsNull("OtherwiseResoBody"); }

            public bool IsOtherwiseAgendaNull() { return this.IsNull("OtherwiseAgenda"); }
        }
    }
}
