using System.Data;
using System.Data.SqlClient;
using Xunit;

namespace Melvinix.Tests
{
    public class DataAccessTests
    {
        [Fact]
        public void GetDataTableReadsTypedRows()
        {
            SQL sql = new SQL();
            sql.CommandText = "select dbTableID, dbTableName from dbTable where dbTableName=N'zzz'";
            DataTable dt = sql.GetDataTable();
            Assert.Equal(typeof(int), dt.Columns["dbTableID"].DataType);
            Assert.Equal(typeof(string), dt.Columns["dbTableName"].DataType);
        }
    }
}
