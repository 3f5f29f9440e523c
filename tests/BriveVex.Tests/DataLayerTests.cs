using System;
using System.Collections.Specialized;
using System.Data.Entity;
using System.Linq;
using BRASALIX.Models;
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
                Uow.Instance.RepoOf<Address>().Add(address, true);
                var user = new UserProfile { id = Seed.UserId, FranchiseId = Seed.FranchiseId, Email = "ann@example.com", StoreDefault = Seed.StoreId, AddressDefault = address.id };
                Uow.Instance.RepoOf<UserProfile>().Add(user, true);
                db.NewRequest();
                Assert.Equal("5 Elm St", Uow.Instance.RepoOf<Address>().GetById(address.id).Street);
                Assert.Equal("ann@example.com", Uow.Instance.RepoOf<UserProfile>().GetById(Seed.UserId).Email);
                var found = Uow.Instance.RepoOf<UserProfile>().Get(u => u.Email == "ann@example.com", null, "Store,Address").Single();
                Assert.Equal("100 10002", found.Store.StoreNumber + " " + found.Address.Zip);
                address.Street = "6 Elm St";
                user.FirstName = "Ann";
                Uow.Instance.RepoOf<Address>().Update(address, true);
                Uow.Instance.RepoOf<UserProfile>().Update(user, true);
                Assert.Equal("6 Elm St Ann", db.Scalar("SELECT Street || ' ' || FirstName FROM Addresses, UserProfiles WHERE UserId IS NOT NULL"));
                Uow.Instance.RepoOf<UserProfile>().Delete(Seed.UserId, true);
                Uow.Instance.RepoOf<Address>().Delete(address.id, true);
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
                Seed.Store(db, id, "300", "Chelsea", 40.74, -74.0);
                var store = Uow.Instance.RepoOf<Store>().GetById("300");
                Assert.Equal(new object[] { id, 40.74, 3 }, new object[] { store.id, store.Addresses.Single().Location.Lat, store.StoreOrderTypeHours.Count });
                Assert.Equal(Seed.FranchiseId, Uow.Instance.RepoOf<Franchise>().GetById("bRIVEvEX").id);
            }
        }

        [Fact]
        public void StoreAndProductRepositoriesAreRegisteredWhenTheCacheSectionLeavesThemOut()
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                Uow.brasalixCacheSection = new NameValueCollection { { "ProductCalorie", "SDC" } };
                try
                {
                    var uow = new Uow();
                    Assert.Equal(Seed.StoreId, uow.RepoOf<Store>().GetById("100").id);
                    Assert.NotNull(uow.Repo<IProductDataRepository<Product>>());
                }
                finally
                {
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
                cache.Invalidate("StateLookup");
                db.Execute("INSERT INTO StateLookups (Id) VALUES (1)");
                Assert.Single(Uow.Instance.RepoOf<StateLookup>().GetAll());
                db.Execute("INSERT INTO StateLookups (Id) VALUES (2)");
                db.NewRequest();
                Assert.Single(Uow.Instance.RepoOf<StateLookup>().GetAll());
                cache.Invalidate("StateLookup");
                Assert.Equal(2, Uow.Instance.RepoOf<StateLookup>().GetAll().Count());
            }
        }
    }
}
