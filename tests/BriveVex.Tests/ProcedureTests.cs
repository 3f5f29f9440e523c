using System;
using System.Linq;
using BRASALIX.Models;
using BriveVex;
using Xunit;

namespace BriveVex.Tests
{
    /// <summary>
    /// The four stored procedures, as Uow calls them, answered by the SQLite stand-in.
    /// </summary>
    public class ProcedureTests
    {
        [Fact]
        public void StoresComeNearestFirstWithinTheRadius()
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                Guid near = Guid.NewGuid(), far = Guid.NewGuid();
                Seed.Store(db, near, "101", "Lower East", 40.71578, -73.986); // about 2.5 miles
                Seed.Store(db, far, "102", "Philadelphia", 39.9526, -75.1652); // about 81 miles
                var franchise = Seed.FranchiseId.ToString();
                Assert.Equal(new[] { Seed.StoreId, near }, Uow.Instance.GetStoresByLocation(40.75065, -73.997293, 25, franchise));
                var address = Convert.ToInt32(db.Scalar("SELECT id FROM Addresses WHERE StoreId = @p0", Seed.StoreId));
                Assert.Equal(new[] { Seed.StoreId, near, far, Seed.MasterStoreId }, Uow.Instance.GetStoresByAddress(address, 0, franchise));
                Assert.Equal(new[] { Seed.StoreId, near }, Uow.Instance.GetStoresByAddress(address, 25, franchise));
            }
        }

        [Fact]
        public void CreateUserHistoryCopiesTheCheckAndItsItems()
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                db.Execute("INSERT INTO Checks (StoreId, CustomerId, OrderTypeId, StartTime, CreatedOn, Amount) VALUES (@p0, @p1, 2, @p2, @p2, 12.5)", Seed.StoreId, Seed.UserId, DateTime.Now);
                db.Execute("INSERT INTO CheckItems (id, CheckId, ProductPLU, Quantity, SoldPrice) VALUES (@p0, 1, 10, 1, 5), (@p1, 1, 20, 3, 7.5)", Guid.NewGuid(), Guid.NewGuid());
                var id = Uow.Instance.CreateUserHistory(1);
                db.NewRequest();
                var history = Uow.Instance.RepoOf<OrderHistory>().Get(h => h.id == id, null, "Items").Single();
                Assert.Equal(new object[] { Seed.StoreId, Seed.UserId, 2, 12.5m }, new object[] { history.StoreId, history.CustomerId, history.OrderTypeId, history.Amount });
                Assert.Equal(new[] { 10, 20 }, history.Items.Select(i => i.ProductPLU).OrderBy(p => p));
                Assert.Equal(0, Uow.Instance.CreateUserHistory(99));
            }
        }

        [Fact]
        public void MaxAllowedCountsTheOrdersInTheQuarterHour()
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                var slot = DateTime.Today.AddHours(12);
                foreach (var order in new[] { Tuple.Create(2, 0), Tuple.Create(2, 14), Tuple.Create(2, 15), Tuple.Create(2, -1), Tuple.Create(1, 5) })
                    db.Execute("INSERT INTO Checks (StoreId, CustomerId, OrderTypeId, StartTime, NeededTime) VALUES (@p0, @p1, @p2, @p3, @p3)", Seed.StoreId, Seed.UserId, order.Item1, slot.AddMinutes(order.Item2));
                Assert.Equal(2, Uow.Instance.GetMaxAllowed(Seed.StoreId, 2, slot));
            }
        }
    }
}
