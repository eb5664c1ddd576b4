/*
 * Runs the installer end to end. Each test rebuilds Secretary through CreateSecretary, installs
 * either through Install or through the main form's button, then reads the tables back to check
 * the version bump and the RTF conversion of the event texts. Message boxes raised during an
 * install are closed by CloseMessageBoxes, and their texts are returned for assertions. Setup
 * writes go through the master connection and checks read through the custom one, so both must
 * reach the same server.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace BRIDARIX.Tests
{
    /// <summary>
    /// The install jobs, run against the SQL Server stand-in that the README's test command starts
    /// </summary>
    public class InstallTests
    {
        /// <summary>
        /// Pooling=False in both strings means each disposed connection really closes, so no idle
        /// connection keeps Secretary in use when CreateSecretary or a test drops it.
        /// </summary>
        private const string Master = @"Pooling=False;Data Source=(local)\BRIDARIX;Initial Catalog=master;User ID=sa;Password=YOUR_PASSWORD";
        private const string Custom = "Data Source=localhost,1433;Initial Catalog=Secretary;User ID=sa;Password=YOUR_PASSWORD;Pooling=False";

        [Fact]
        public void InstallOnTheLocalInstanceConvertsTheTemplatesOnce()
        {
            CreateSecretary(2022, 12);
            List<string> messages = new List<string>();

            Assert.True(Install(false, null, messages));

            Assert.Empty(messages);
            Assert.Equal(new object[] { 2023, 12 }, Read("SELECT Major, Revision FROM Version").Single());
            List<object[]> events = Read("SELECT * FROM EventMember ORDER BY EventId");
            object[] table = events[0], transfer = events[1];
            foreach (int field in new[] { 1, 2, 4, 5, 6 })
            {
                // The tail after the text holds three \par: one ends the text's own paragraph and
                // the rest come from the template, while the two trailing empty paragraphs from
                // Rtf are dropped.
                AssertConverted((string)table[field], "Text " + field + " of event 1.", 3);
            }
            AssertConverted((string)transfer[1], "Text 1 of event 2.", 3);
            // Event 2's ResoBody gets a five-\par template carrying the authority wording, and its
            // Body does not.
            AssertConverted((string)transfer[2], "Text 2 of event 2.", 5);
            Assert.Contains("THAT authority be and is hereby given", (string)transfer[2]);
            Assert.DoesNotContain("THAT authority", (string)transfer[1]);
            Assert.Equal(DBNull.Value, table[3]);
            Assert.Equal(new object[] { DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value }, transfer.Skip(3));

            // Running again leaves every row exactly as the first run wrote it, so templates are
            // never added twice.
            Assert.True(Install(false, null, messages));
            Assert.Equal(events, Read("SELECT * FROM EventMember ORDER BY EventId"));
        }

        [Fact]
        public void InstallThroughTheWindowWithACustomConnection()
        {
            // The local install's rows become the expected result, and the database is then
            // rebuilt at 2022.12 so the form install starts from the same data.
            CreateSecretary(2022, 12);
            Install(false, null, new List<string>());
            List<object[]> local = Read("SELECT * FROM EventMember ORDER BY EventId");
            CreateSecretary(2022, 12);

            using (frmMain form = new frmMain())
            {
                form.Show();
                ((CheckBox)form.Controls["chkCustomConnection"]).Checked = true;
                form.Controls["txtConnectionString"].Text = Custom;
                // PerformClick runs the install on this thread, so the success box appears inside
                // CloseMessageBoxes and is the only one shown.
                Assert.Equal(new[] { "The BridaRix service pack has been installed." }, CloseMessageBoxes(((Button)form.Controls["btnInstall"]).PerformClick));
            }
            Assert.Equal(local, Read("SELECT * FROM EventMember ORDER BY EventId"));
            Assert.Equal(new object[] { 2023, 12 }, Read("SELECT Major, Revision FROM Version").Single());

            List<string> messages = new List<string>();
            // An empty custom connection string fails with a connection error box and returns
            // false.
            Assert.False(Install(true, string.Empty, messages));
            Assert.Equal(new[] { "Connect to ComSec Sever failed. Please Contact 000-000 0000 for solve this problem." }, messages);
        }

        [Fact]
        public void InstallRefusesAnOldOrMissingDatabase()
        {
            CreateSecretary(2021, 9);
            List<string> messages = new List<string>();

            Assert.False(Install(false, null, messages));

            Assert.Equal(new[] { "Please update the latest version for 2022.12 before you can run this Service pack." }, messages);
            Assert.Equal(new object[] { 2021, 9 }, Read("SELECT Major, Revision FROM Version").Single());

            // With the database dropped, the installer reports it as not found and returns false
            // instead of installing.
            Execute(null, "DROP DATABASE Secretary");
            messages.Clear();
            Assert.False(Install(false, null, messages));
            Assert.Equal(new[] { "Server not found" }, messages);
        }

        // Its own paragraph ends, the trailing empty ones are gone, and the template's paragraphs follow
        private static void AssertConverted(string rtf, string text, int paragraphs)
        {
            string tail = rtf.Substring(rtf.IndexOf(text) + text.Length);
            // The \b keeps \pard from matching, since d continues the word; only the \par that
            // follow the original text are counted.
            Assert.Equal(paragraphs, Regex.Matches(tail, @"\\par\b").Count);
            Assert.Single(Regex.Matches(tail, "MERGEFIELD Table"));
            // fs22 appears only in the text Rtf builds, so its absence means that font size
            // setting was replaced throughout.
            Assert.DoesNotContain("fs22", rtf);
        }

        private static bool Install(bool useCustomConnection, string connectionString, List<string> messages)
        {
            bool installed = false;
            // The lambda stores the return value because CloseMessageBoxes takes an Action, and
            // every box shown during the install is added to messages.
            messages.AddRange(CloseMessageBoxes(() => installed = new BridarixDatabaseInstaller().Install(useCustomConnection, connectionString)));
            return installed;
        }

        // Runs the action with a timer on this thread that keeps the text of each message box and closes it
        private static List<string> CloseMessageBoxes(Action action)
        {
            List<string> texts = new List<string>();
            // A Windows Forms timer ticks on this thread, so it fires from the modal message box's
            // own message loop while action is blocked inside it.
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += delegate
                {
                    // ToList copies the matching forms first, since closing one removes it from
                    // Application.OpenForms during the loop.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    {
                        // MessageBoxForm and its private msgbox_text field are internals of the
                        // WinForms implementation, read by reflection because the box exposes no
                        // public text.
                        texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                        box.Close();
                    }
                };
                timer.Start();
                action();
            }
            return texts;
        }

        private static string Rtf(string text)
        {
            // Every stored text carries \fs22 and ends with three \par, the last two making empty
            // paragraphs.
            return @"{\rtf1\ansi\deff0{\fonttbl{\f0 Calibri;}}\pard\f0\fs22 " + text + @"\par\par \par}";
        }

        // A Secretary database at that version, with events 1 and 2 (event 1's Agenda NULL, event 2 with Body and ResoBody only)
        private static void CreateSecretary(int major, int revision)
        {
            Execute(null, "DROP DATABASE IF EXISTS Secretary");
            Execute(null, "CREATE DATABASE Secretary");
            Execute("Secretary", "CREATE TABLE Version (Major int, Revision int)");
            Execute("Secretary", "CREATE TABLE EventMember (EventId int, Body ntext, ResoBody ntext, Agenda ntext, OtherwiseBody ntext, OtherwiseResoBody ntext, OtherwiseAgenda ntext)");
            Execute("Secretary", "INSERT INTO Version VALUES (" + major + ", " + revision + ")");
            Execute("Secretary", "INSERT INTO EventMember VALUES (1, @1, @2, NULL, @4, @5, @6)", 1);
            Execute("Secretary", "INSERT INTO EventMember VALUES (2, @1, @2, NULL, NULL, NULL, NULL)", 2);
        }

        private static void Execute(string database, string sql, int eventId = 0)
        {
            using (SqlConnection connection = new SqlConnection(Master))
            {
                connection.Open();
                if (database != null)
                {
                    connection.ChangeDatabase(database);
                }
                SqlCommand command = new SqlCommand(sql, connection);
                // With eventId 0 no parameters are added; otherwise @1 to @6 each get a text
                // naming its column and event, e.g. @5 of event 1 holds Text 5 of event 1.
                for (int field = 1; eventId > 0 && field <= 6; field++)
                {
                    command.Parameters.AddWithValue("@" + field, Rtf("Text " + field + " of event " + eventId + "."));
                }
                command.ExecuteNonQuery();
            }
        }

        private static List<object[]> Read(string sql)
        {
            // Reads through the custom connection, whose Initial Catalog is Secretary, so the
            // queries need no database prefix.
            using (SqlConnection connection = new SqlConnection(Custom))
            {
                connection.Open();
                using (SqlDataReader reader = new SqlCommand(sql, connection).ExecuteReader())
                {
                    List<object[]> rows = new List<object[]>();
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    return rows;
                }
            }
        }
    }
}
