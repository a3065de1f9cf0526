using System.Data;
using System.Linq;
using System.Data.Common;
using System.IO;
using Cosmos.Database;
using Xunit;

public class DatabaseTests {

    static MyDbCommand Command(string sql, params DbParameter[] parameters) {
        return new MyDbCommand("Notes", sql, CommandType.Text, parameters, parameters.Length > 0);
    }

    [Fact]
    public void StoresAndReadsBackRows() {
        File.Delete("notes-test.db");
        using (MyDbCommand create = Command("CREATE TABLE notes (id INTEGER PRIMARY KEY, body TEXT)")) create.Execute();
        DbParameter body = DbProviderFactories.GetFactory("Mono.Data.Sqlite").CreateParameter();
        body.ParameterName = "@body";
        body.Value = "hello";
        using (MyDbCommand insert = Command("INSERT INTO notes (body) VALUES (@body)", body)) insert.Execute();

        using (MyDbCommand count = Command("SELECT COUNT(*) FROM notes")) Assert.Equal(1L, count.RetrieveScalar());
        using (MyDbCommand rows = Command("SELECT body FROM notes")) {
            DataTable table = rows.RetrieveDataTable();
            Assert.Equal("hello", Assert.Single(table.Rows.Cast<DataRow>())["body"]);
        }
    }

    [Fact]
    public void FailuresAreTaggedByTheirSource() {
        MyExceptions missing = Assert.Throws<MyExceptions>(() => new MyDbCommand("Missing", "SELECT 1", CommandType.Text, null, false));
        Assert.Equal(ExceptionTypes.Provider, missing.ExceptionType);

        using (MyDbCommand bad = Command("SELEKT nothing")) {
            MyExceptions failed = Assert.Throws<MyExceptions>(() => bad.RetrieveScalar());
            Assert.Equal(ExceptionTypes.Database, failed.ExceptionType);
            Assert.IsAssignableFrom<DbException>(failed.InnerException);
        }

        DbParameter id = DbProviderFactories.GetFactory("System.Data.Odbc").CreateParameter();
        using (MyDbCommand unreachable = new MyDbCommand("Unreachable", "SELECT ?", CommandType.Text, new[] { id }, false)) {
            Assert.Throws<MyExceptions>(() => unreachable.RetrieveScalar());
            Assert.Throws<MyExceptions>(() => unreachable.RetrieveScalar());
        }
    }
}
