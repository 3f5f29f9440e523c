/*
 * Tests the BRASALIXEntities context, the repositories handed out by Uow and the Kendo and Search
 * filter helpers, mostly against a TestDb. The tests cover reading every entity set, round trips
 * by int, Guid and string keys, repository registration under a reduced cache section, a cached
 * lookup set until it is invalidated, store data read from a store and then its master, walks
 * through master stores that must end, filter and sort building, and check-history updates.
 * Uow.brasalixCacheSection and AppSettings.MasterStoreID are static, so tests that set them change
 * what later code reads. The first is put back to null in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using BRASALIX.Models;
using BRASALIX.Models.Filter;
using BriveVex;
using Xunit;

namespace BriveVex.Tests
{
    public class DataLayerTests
    {
        [Fact]
        public void EveryEntitySetReadsFromTheSchema()
        {
            using (new TestDb())
            {
                var context = new BRASALIXEntities();
                // Reflection picks every DbSet<> property of the context; enumerating each one
                // must return no rows, which needs every mapped table to exist and start empty.
                foreach (var set in context.GetType().GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)))
                    Assert.Empty((System.Collections.IEnumerable)set.GetValue(context));
            }
        }

        [Fact]
        public void RepositoriesRoundTripByIntAndGuidKeys()
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                var address = new Address { UserId = Seed.UserId, Type = "Home", Street = "5 Elm St", Zip = "10002", LastUpdatedOn = DateTime.Now };
                // address.id is used on the next line, so an Add with true must already have
                // stored the row and filled in its generated key.
                Uow.Instance.RepoOf<Address>().Add(address, true);
                var user = new UserProfile { id = Seed.UserId, FranchiseId = Seed.FranchiseId, Email = "ann@example.com", StoreDefault = Seed.StoreId, AddressDefault = address.id };
                Uow.Instance.RepoOf<UserProfile>().Add(user, true);
                // Starts a new request, so the reads below go through a different request from the
                // one that made the writes.
                db.NewRequest();
                Assert.Equal("5 Elm St", Uow.Instance.RepoOf<Address>().GetById(address.id).Street);
                Assert.Equal("ann@example.com", Uow.Instance.RepoOf<UserProfile>().GetById(Seed.UserId).Email);
                // The third argument names the navigations to include, comma-separated; the next
                // line checks that both Store and Address were loaded.
                var found = Uow.Instance.RepoOf<UserProfile>().Get(u => u.Email == "ann@example.com", null, "Store,Address").Single();
                Assert.Equal("100 10002", found.Store.StoreNumber + " " + found.Address.Zip);
                address.Street = "6 Elm St";
                user.FirstName = "Ann";
                Uow.Instance.RepoOf<Address>().Update(address, true);
                Uow.Instance.RepoOf<UserProfile>().Update(user, true);
                // Only the user's address has a UserId, so the join yields a single row that joins
                // the updated street to the updated first name.
                Assert.Equal("6 Elm St Ann", db.Scalar("SELECT Street || ' ' || FirstName FROM Addresses, UserProfiles WHERE UserId IS NOT NULL"));
                Uow.Instance.RepoOf<UserProfile>().Delete(Seed.UserId, true);
                Uow.Instance.RepoOf<Address>().Delete(address.id, true);
                // SQLite's COUNT comes back as a long, so the expected value is 0L; both deletes
                // must have been stored.
                Assert.Equal(0L, db.Scalar("SELECT (SELECT COUNT(*) FROM UserProfiles) + (SELECT COUNT(*) FROM Addresses WHERE UserId IS NOT NULL)"));
            }
        }

        [Fact]
        public void StoreByNumberAndFranchiseByBrandNameInAnotherCase()
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                var id = Guid.NewGuid();
                // Seeds a second store with number "300" and its location.
                Seed.Store(db, id, "300", "Chelsea", 40.74, -74.0);
                // The string key is a store number, not the Guid id.
                var store = Uow.Instance.RepoOf<Store>().GetById("300");
                // The store's id, the latitude of its address and its three order-type hours must
                // all be loaded with it.
                Assert.Equal(new object[] { id, 40.74, 3 }, new object[] { store.id, store.Addresses.Single().Location.Lat, store.StoreOrderTypeHours.Count });
                // "bRIVEvEX" in mixed case still finds the franchise by brand name.
                Assert.Equal(Seed.FranchiseId, Uow.Instance.RepoOf<Franchise>().GetById("bRIVEvEX").id);
            }
        }

        [Fact]
        public void StoreAndProductRepositoriesAreRegisteredWhenTheCacheSectionLeavesThemOut()
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                // The section names only ProductCalorie, leaving out the Store and Product
                // repositories.
                Uow.brasalixCacheSection = new NameValueCollection { { "ProductCalorie", "SDC" } };
                try
                {
                    // A new Uow is built rather than Uow.Instance, so its constructor reads the
                    // reduced section.
                    var uow = new Uow();
                    Assert.Equal(Seed.StoreId, uow.RepoOf<Store>().GetById("100").id);
                    Assert.NotNull(uow.Repo<IProductDataRepository<Product>>());
                }
                finally
                {
                    // Restored in finally, so a failed assertion does not leave the reduced
                    // section for later tests.
                    Uow.brasalixCacheSection = null;
                }
            }
        }

        [Fact]
        public void CachedRepositoryServesItsSetUntilInvalidated()
        {
            using (var db = new TestDb())
            {
                var cache = new SqlDependancyCacheProvider("SQLCache", "P_Lookup_State");
                // Clears anything cached under StateLookup before the test begins counting rows.
                cache.Invalidate("StateLookup");
                db.Execute("INSERT INTO StateLookups (Id) VALUES (1)");
                Assert.Single(Uow.Instance.RepoOf<StateLookup>().GetAll());
                db.Execute("INSERT INTO StateLookups (Id) VALUES (2)");
                db.NewRequest();
                // The second row is already in the table, yet a new request still sees one row, so
                // the set is served from cache.
                Assert.Single(Uow.Instance.RepoOf<StateLookup>().GetAll());
                cache.Invalidate("StateLookup");
                // After invalidation the set is read again and both rows appear.
                Assert.Equal(2, Uow.Instance.RepoOf<StateLookup>().GetAll().Count());
            }
        }

        [Fact]
        public void StoreDataWithoutCacheReadsTheGivenStoreThenItsMasterAndKeepsCreatedOn()
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                AppSettings.MasterStoreID = Seed.MasterStoreId;
                // The master store has a rate for order type 1 and the store has one for order
                // type 2.
                db.Execute("INSERT INTO TaxRates (storeId, active_on, created_on, OrderTypeId) VALUES (@p0, '2026-01-01', '2026-01-01', 1), (@p1, '2026-01-01', '2026-01-01', 2)", Seed.MasterStoreId, Seed.StoreId);
                db.Execute("INSERT INTO Products (storeId, plu, active_on, created_on, active, online_active) VALUES (@p0, 1, '2026-01-01', '2026-01-01', 1, 1), (@p0, 2, '2026-01-01', '2026-01-01', 1, 0)", Seed.StoreId);
                var context = new BRASALIXEntities();
                var taxes = new StoreDataRepository<TaxRate>(context, null);
                // The store's own rate (type 2) comes first, followed by the master's (type 1).
                Assert.Equal(new[] { 2, 1 }, taxes.GetByStore(new Store { id = Seed.StoreId }).Select(t => t.OrderTypeId));
                // Of the two active products, only plu 1 is online_active, and it is the only one
                // returned.
                Assert.Equal(new[] { 1 }, new ProductRepository(context, null).GetByStore(Seed.StoreId).Select(p => p.plu));
                var rate = taxes.GetByStore(Seed.StoreId).Single(t => t.OrderTypeId == 2);
                rate.taxRate1 = 0.09m;
                taxes.Update(rate, true);
                // The update is stored (taxRate1 > 0) while created_on keeps its original date.
                Assert.Equal(new DateTime(2026, 1, 1), db.Scalar("SELECT created_on FROM TaxRates WHERE taxRate1 > 0"));
            }
        }

        [Fact]
        public void PriceAndEvaluatorWalksEndAtASelfMasteredStore()
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                // A random master id matches no store, so the walk can only follow
                // GroupMasterStoreID and the franchise's MasterStoreId.
                AppSettings.MasterStoreID = Guid.NewGuid();
                db.Execute("INSERT INTO ProductPrices (storeId, plu, active_on, created_on, active, priceLevel, price) VALUES (@p0, 1, '2026-01-01', '2026-01-01', 1, 1, 5), (@p1, 2, '2026-01-01', '2026-01-01', 1, 1, 6)", Seed.MasterStoreId, Seed.StoreId);
                db.Execute("INSERT INTO ProductEvaluators (storeId, plu, active_on, created_on, active, EvalLevel) VALUES (@p0, 1, '2026-01-01', '2026-01-01', 1, 1), (@p1, 2, '2026-01-01', '2026-01-01', 1, 1)", Seed.MasterStoreId, Seed.StoreId);
                // The store's group master is its franchise's master store, which is its own master.
                var stores = new List<Store> { new Store { id = Seed.StoreId, GroupMasterStoreID = Seed.MasterStoreId, Franchise = new Franchise { MasterStoreId = Seed.MasterStoreId } } };
                var context = new BRASALIXEntities();
                // Runs on a task and waits at most 30 seconds, so a walk that never ends fails the
                // test instead of hanging it.
                var walks = Task.Run(() => new ProductPriceRepository(context, stores).GetByStore(Seed.StoreId).Count() + new ProductEvaluatorRepository(context, stores).GetByStore(Seed.StoreId).Count());
                Assert.True(walks.Wait(TimeSpan.FromSeconds(30)));
                // 4 is one price and one evaluator from each of the two stores.
                Assert.Equal(4, walks.Result);
            }
        }

        /// <summary>
        /// Subclass used only to reach the key-filter builder of EFRepository from the test.
        /// </summary>
        class HourRepository : EFRepository<StoreOrderTypeHour>
        {
            /// <summary>
            /// Builds a predicate from key values given in order; the test below passes StoreId,
            /// then OrderTypeId.
            /// </summary>
            public Expression<Func<StoreOrderTypeHour, bool>> Keys(params object[] values) => GetFilterByKeys<StoreOrderTypeHour>(values).ToExpression<StoreOrderTypeHour>();
        }

        [Fact]
        public void FiltersJoinEveryConditionSkipUnknownFieldsAndSortInTurn()
        {
            // plu values 1 to 4, named a, b, a, a.
            var products = new[] { "a", "b", "a", "a" }.Select((name, i) => new Product { plu = i + 1, name = name }).AsQueryable();
            var kendo = new KendoFilter { Filters = new List<KendoFilter> { new KendoFilter { Field = "plu", Operator = FilterOperations.Gt, Value = "1" },
                new KendoFilter { Field = "plu", Operator = FilterOperations.Lt, Value = "4" }, new KendoFilter { Field = "name", Operator = FilterOperations.Eq, Value = "a" }, new KendoFilter { Field = "nope", Value = "x" } } };
            // The conditions are joined with AND and the unknown field "nope" is skipped: plu > 1
            // and < 4 leaves 2 and 3, and name a leaves 3.
            Assert.Equal(new[] { 3 }, kendo.FilterIQueryable(products).Select(p => p.plu));
            var search = new SearchFilter { Field = "nope", Logic = LogicalOperations.OR, Filters = new List<SearchFilter> { new SearchFilter { Field = "plu", Value = "1" }, new SearchFilter { Field = "plu", Value = "4" } } };
            // With Logic OR, the two plu conditions give 1 and 4, and the outer unknown Field adds
            // no condition.
            Assert.Equal(new[] { 1, 4 }, search.FilterIQueryable(products).Select(p => p.plu));
            // A filter that has only an unknown field returns all four products, in both filter
            // types: 4 + 4 = 8.
            Assert.Equal(8, new KendoFilter { Filters = new List<KendoFilter> { new KendoFilter { Field = "nope" } } }.FilterIQueryable(products).Count() + new SearchFilter { Field = "nope" }.FilterIQueryable(products).Count());
            // Sorts by name ascending, then by plu descending: the a's 4, 3, 1, then b's 2.
            Assert.Equal(new[] { 4, 3, 1, 2 }, new KendoRequest { sort = "name-asc~plu-desc" }.GetResult(products).Data.Select(p => p.plu));
            // Four hours: each of the two stores with order types 1 and 2.
            var hours = new[] { Seed.StoreId, Seed.MasterStoreId }.SelectMany(s => new[] { 1, 2 }.Select(o => new StoreOrderTypeHour { StoreId = s, OrderTypeId = o })).AsQueryable();
            Assert.Equal(Seed.StoreId + " 2", hours.Where(new HourRepository().Keys(Seed.StoreId, 2)).Select(h => h.StoreId + " " + h.OrderTypeId).Single());
        }

        [Fact]
        public void CheckHistoryKeepsTheItemsOfStatusOneAndSavesAgainAfterTheNewId()
        {
            using (var db = new TestDb())
            {
                // Check 7 is stored with one item, plu 100.
                db.Execute("INSERT INTO RP_Check (id, CustomerId) VALUES (7, @p0); INSERT INTO RP_CheckItem (id, CheckId, ProductPLU) VALUES (@p1, 7, 100)", Seed.UserId, Guid.NewGuid());
                var context = new BRASALIXEntities();
                var history = context.Set<RP_Check>().Include(c => c.Items).Single();
                // The incoming check has StatusId 1, NewId 8 and ModifiedCount 1.
                new RPCheckRepository(context, null).UpdateInHistory(history, new Check { NewId = 8, StatusId = 1, CustomerId = Seed.UserId, ModifiedCount = 1 }, true);
                context.SaveChanges();
                // Afterwards the history's id and NewId are both 8, ModifiedCount has gone from 1
                // to 2, and the plu 100 item is still there.
                Assert.Equal("8 8 2 100", history.id + " " + db.Scalar("SELECT NewId || ' ' || ModifiedCount || ' ' || (SELECT ProductPLU FROM RP_CheckItem) FROM RP_Check"));
            }
        }
    }
}
