/*
 * Feeds in-memory UTF-8 scripts to MSSQLScriptSource and pulls statements with GetNextScriptLine
 * until it returns null, checking how the source splits batches and which comments it keeps.
 */
using System.IO;
using System.Text;
using Util.Sql;
using Xunit;

namespace BRIDARIX.Tests
{
    public class MSSQLScriptSourceTests
    {
        [Fact]
        public void SplitsBatchesAtGoAndUse()
        {
            string script = "-- leading comment\r\nCREATE TABLE A (X int)\r\nGO\r\nUPDATE A SET X = 1\r\n-- kept inside the batch\r\nUSE [Secretary]\r\nSELECT X\r\nFROM A\r\n";
            MSSQLScriptSource source = new MSSQLScriptSource(new MemoryStream(Encoding.UTF8.GetBytes(script)));

            // GO ends a batch and is dropped, and the leading line comment goes while a comment
            // inside a batch stays. A USE line comes back alone with Directive set and also ends
            // the batch before it.
            foreach (SqlScriptLine expected in new[]
            {
                new SqlScriptLine(false, "CREATE TABLE A (X int)"),
                new SqlScriptLine(false, "UPDATE A SET X = 1\r\n-- kept inside the batch"),
                new SqlScriptLine(true, "USE [Secretary]"),
                new SqlScriptLine(false, "SELECT X\r\nFROM A"),
            })
            {
                SqlScriptLine line = source.GetNextScriptLine();
                Assert.Equal(expected.Directive, line.Directive);
                Assert.Equal(expected.ScriptLine, line.ScriptLine);
            }
            Assert.Null(source.GetNextScriptLine());
        }

        [Fact]
        public void KeepsLeadingBlockCommentsWithTheirStatements()
        {
            string script = "/* header\r\n   second line\r\n*/\r\nCREATE TABLE A (X int)\r\nGO\r\n/* note */ UPDATE A SET X = 1\r\nGO\r\n";
            MSSQLScriptSource source = new MSSQLScriptSource(new MemoryStream(Encoding.UTF8.GetBytes(script)));

            // Block comment lines stay with their statement but lose leading whitespace, as the
            // indented second line shows.
            Assert.Equal("/* header\r\nsecond line\r\n*/\r\nCREATE TABLE A (X int)", source.GetNextScriptLine().ScriptLine);
            Assert.Equal("/* note */ UPDATE A SET X = 1", source.GetNextScriptLine().ScriptLine);
            Assert.Null(source.GetNextScriptLine());
        }
    }
}
