/*
 * Checks ConnectionStringBuilder against a small ConnStrEntryScript XML: parsing it, writing the
 * same script back, filling entries from DBTypeSettings and building the string with and without
 * the password. It also checks the command text SQLCommandBuilder produces for SELECT, INSERT,
 * DELETE and DROP.
 */
using TF6420DBSrv.DBTypeDefinition;
using Xunit;

namespace TF6420DBSrv.Tests
{
    public class DBTypeDefinitionTests
    {
        /// <summary>
        /// Three settings map to three entries. Connection_Timeout carries a default of 5, and the
        /// password entry has its own Type, which the second test replaces.
        /// </summary>
        private const string Script =
            "<ConnStrEntryScript DBTypeID=\"99\" Version=\"1.0.0.0\">" +
            "<BuildFormat Type=\"Standard\"/>" +
            "<Settings><Setting>Connection_Server</Setting><Setting Default=\"5\">Connection_Timeout</Setting><Setting>Authentication_Password</Setting></Settings>" +
            "<Entries>" +
            "<Entry Type=\"Standard\" Setting=\"Connection_Server\">Server</Entry>" +
            "<Entry Type=\"Standard\" Setting=\"Connection_Timeout\">Timeout</Entry>" +
            "<Entry Type=\"Password\" Setting=\"Authentication_Password\">Password</Entry>" +
            "</Entries></ConnStrEntryScript>";

        [Fact]
        public void ConnectionString_BuiltFromScriptAndSettings()
        {
            var builder = new ConnectionStringBuilder(Script);
            Assert.Equal(99, builder.DBTypeID);
            // ToScript must reproduce the input string exactly, attribute order and element
            // nesting included.
            Assert.Equal(Script, builder.ToScript());
            Assert.Equal(3, builder.Entries.Count());

            var settings = new DBTypeSettings();
            settings.AddSetting("Connection_Server", "db.local");
            settings.AddSetting("Connection_Timeout", "30");
            settings.AddSetting("Authentication_Password", "pw");
            // ResetEntries fills each entry from the setting it names, so Timeout takes 30 from
            // the settings rather than its default of 5.
            builder.ResetEntries(settings);

            string visible = builder.Build(true);
            Assert.Contains("Server=db.local;", visible);
            Assert.Contains("Timeout=30;", visible);
            Assert.Contains("Password=pw;", visible);
            // Build(false) must leave the password value out, so "pw;" may not appear anywhere in
            // that string.
            Assert.DoesNotContain("pw;", builder.Build(false));
        }

        [Fact]
        public void ConnectionString_UnknownEntryTypeStopsParsing()
        {
            // Swapping the password entry's type for an unknown one leaves only the two entries
            // before it, without an exception.
            var builder = new ConnectionStringBuilder(Script.Replace("Type=\"Password\"", "Type=\"Secret\""));
            Assert.Equal(2, builder.Entries.Count());
        }

        [Fact]
        public void SqlCommandBuilder_BuildsSelectInsertDeleteDrop()
        {
            var builder = new SQLCommandBuilder();
            // The double space before ORDER BY belongs to the expected text, so the builder's
            // spacing is checked exactly.
            Assert.Equal("SELECT TOP(5) a, b FROM dbo.t WHERE a > 1  ORDER BY b DESC",
                builder.CreateCommand_SELECT("dbo", "t", new[] { "a", "b" }, "a > 1", "b", "DESC", 5).CommandString);
            Assert.Equal(SQLCommandType.SELECT, ((SQLCommand)builder.CreateCommand_SELECT(null, "t")).SQLType);
            Assert.Contains("INSERT INTO t", builder.CreateCommand_INSERT(null, "t", new[] { "a", "b" }, new[] { "1", "'x'" }).CommandString);
            Assert.Contains("VALUES", builder.CreateCommand_INSERT(null, "t", new[] { "a", "b" }, new[] { "1", "'x'" }).CommandString);
            Assert.StartsWith("DELETE FROM t", builder.CreateCommand_DELETE(null, "t", "a = 1").CommandString);
            Assert.Contains("DROP TABLE", builder.CreateCommand_DROP_Table(null, "t").CommandString);
            // CreateCommand given an object keeps that same instance as CommandObject, which
            // Assert.Same checks by reference.
            Assert.Same("raw", builder.CreateCommand((object)"raw").CommandObject);
        }
    }
}
