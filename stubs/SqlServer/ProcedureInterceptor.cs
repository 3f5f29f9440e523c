// Stands in for the SQL Server stored procedures that Uow calls (pyri_GetStoresByLocation, pyri_GetStoresByAddress,
// pyri_CreateUserCheckHistory, pyri_GetAllowedOrders): an EF6 command interceptor that recognises the call text and
// does the procedure's work on the SQLite tables instead. Registered in Web.config's <entityFramework><interceptors>.
// The parameters must already be SQLiteParameters: EF adds them to the SQLite command before any interceptor runs.
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Infrastructure.Interception;
using System.Data.SQLite;

namespace SqlServer
{
    public class ProcedureInterceptor : IDbCommandInterceptor
    {
        /// <summary>
        /// The franchise's stores nearest first from centre {0}; a store is where its "Store" address's
        /// AddressGeoData is, and one without it comes last. @ShowAll or a radius of 0 sets no limit; in the address
        /// search a radius of 0 is the NearbyStoreSearchRadiusInMiles setting.
        /// </summary>
        private const string StoresNearby = "SELECT s.id FROM Stores s LEFT JOIN (SELECT a.StoreId, MIN(DistanceInMiles(c.Lat, c.Lng, g.Lat, g.Lng)) AS Miles"
            + " FROM ({0}) c, Addresses a JOIN AddressGeoDatas g ON g.AddressId = a.id WHERE a.Type = 'Store' AND a.UserId IS NULL GROUP BY a.StoreId) d"
            + " ON d.StoreId = s.id WHERE s.FranchiseId = @Franchise AND (@ShowAll OR @Radius = 0 OR d.Miles <= @Radius) ORDER BY d.Miles IS NULL, d.Miles";

        static ProcedureInterceptor()
        {
            SQLiteFunction.RegisterFunction(typeof(TruncateTime));
            SQLiteFunction.RegisterFunction(typeof(AddMinutes));
            SQLiteFunction.RegisterFunction(typeof(DistanceInMiles));
        }

        /// <summary>
        /// Runs the procedure's SQL and hands EF its one column, typed as the caller reads it
        /// (SQLite gives back guids as text and counts as longs).
        /// </summary>
        public void ReaderExecuting(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext)
        {
            var table = new DataTable();
            switch (command.CommandText.Split(' ')[0])
            {
                case "pyri_GetStoresByLocation":
                    table.Columns.Add("id", typeof(Guid));
                    command.CommandText = string.Format(StoresNearby, "SELECT @Lat AS Lat, @Lng AS Lng");
                    break;
                case "pyri_GetStoresByAddress":
                    table.Columns.Add("id", typeof(Guid));
                    if (Convert.ToInt32(command.Parameters["@Radius"].Value) == 0)
                        command.Parameters["@Radius"].Value = int.Parse(ConfigurationManager.AppSettings["NearbyStoreSearchRadiusInMiles"]);
                    command.CommandText = string.Format(StoresNearby, "SELECT Lat, Lng FROM AddressGeoDatas WHERE AddressId = @AddressId");
                    break;
                case "pyri_CreateUserCheckHistory":
                    table.Columns.Add("id", typeof(int));
                    command.CommandText = "INSERT INTO OrderHistories (StoreId, CustomerId, OrderTypeId, SalesDate, Amount, PLUSubtotal, IsFavoriteDefault, Address_id, Phone_id)"
                        + " SELECT StoreId, CustomerId, OrderTypeId, COALESCE(SalesDate, CreatedOn), Amount, PLUSubtotal, 0, AddressId, PhoneId FROM Checks WHERE id = @Id";
                    command.ExecuteNonQuery();
                    command.CommandText = "SELECT last_insert_rowid() WHERE changes() > 0";
                    command.Parameters.Add(new SQLiteParameter("@HistoryId", command.ExecuteScalar()));
                    // The lines keep their CheckItem ids, so ParentItemId and CouponItemId still point at their lines.
                    command.CommandText = "INSERT INTO OrderHistoryItems (id, ParentItemId, CouponItemId, CouponId, ProductPLU, Quantity, SoldPrice, OrderHistory_id)"
                        + " SELECT id, ParentItemId, CouponItemId, CouponId, ProductPLU, Quantity, SoldPrice, @HistoryId FROM CheckItems WHERE CheckId = @Id AND @HistoryId IS NOT NULL";
                    command.ExecuteNonQuery();
                    command.CommandText = "SELECT @HistoryId WHERE @HistoryId IS NOT NULL";
                    break;
                case "pyri_GetAllowedOrders":
                    table.Columns.Add("count", typeof(int));
                    // The slot is the quarter hour from @CurrentTime: callers test each 15-minute service time 10 minutes ahead.
                    command.CommandText = "SELECT COUNT(*) FROM Checks WHERE StoreId = @StoreId AND OrderTypeId = @OrderTypeId"
                        + " AND NeededTime >= @CurrentTime AND NeededTime < AddMinutes(@CurrentTime, 15)";
                    break;
                default:
                    return;
            }
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    table.Rows.Add(table.Columns[0].DataType == typeof(int) ? (object)Convert.ToInt32(reader[0]) : reader[0] as Guid? ?? Guid.Parse((string)reader[0]));
            interceptionContext.Result = table.CreateDataReader();
        }

        public void ReaderExecuted(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext) { }

        public void NonQueryExecuting(DbCommand command, DbCommandInterceptionContext<int> interceptionContext) { }

        public void NonQueryExecuted(DbCommand command, DbCommandInterceptionContext<int> interceptionContext) { }

        public void ScalarExecuting(DbCommand command, DbCommandInterceptionContext<object> interceptionContext) { }

        public void ScalarExecuted(DbCommand command, DbCommandInterceptionContext<object> interceptionContext) { }
    }
}
