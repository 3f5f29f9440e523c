using System;

namespace BriveVex.Tests
{
    /// <summary>
    /// Rows most jobs need: a franchise with a master store and a store (address and location in
    /// ZIP 10001), the order types 1 delivery, 2 carry-out and 4 dine-in, and the store's hours for
    /// each of them, open all day.
    /// </summary>
    public static class Seed
    {
        public static readonly Guid FranchiseId = Guid.Parse("11111111-1111-1111-1111-111111111111");
        public static readonly Guid MasterStoreId = Guid.Parse("22222222-2222-2222-2222-222222222222");
        public static readonly Guid StoreId = Guid.Parse("33333333-3333-3333-3333-333333333333");
        public static readonly Guid UserId = Guid.Parse("44444444-4444-4444-4444-444444444444");

        public static void Franchise(TestDb db)
        {
            db.Execute("INSERT INTO Franchises (id, brandname, Url, Active, MasterStoreId) VALUES (@p0, 'BriveVex', 'http://127.0.0.1:9', 1, @p1)", FranchiseId, MasterStoreId);
            db.Execute("INSERT INTO OrderTypes (Id, Name, LongName, Sequence, WebOnly) VALUES (1, 'Delivery', 'Delivery', 1, 1), (2, 'Carryout', 'Carry Out', 2, 1), (4, 'DineIn', 'Dine In', 3, 0)");
            Store(db, MasterStoreId, "0", "Master", 40.0, -70.0);
            Store(db, StoreId, "100", "Midtown", 40.75065, -73.997293);
        }

        /// <summary>
        /// An online store of the franchise with its own address and location, open every day for
        /// every order type.
        /// </summary>
        public static void Store(TestDb db, Guid id, string number, string nickName, double lat, double lng)
        {
            db.Execute("INSERT INTO Stores (id, StoreNumber, NickName, FranchiseId, TimeZone, Active, OnlineActive, MaxCoupons, PaymentMethod) VALUES (@p0, @p1, @p2, @p3, 0, 1, 1, 5, 'Heartland')", id, number, nickName, FranchiseId);
            db.Execute("INSERT INTO Addresses (StoreId, Type, Street, City, State, Zip, Country, NotActive, LastUpdatedOn, IsDefaultAddress) VALUES (@p0, 'Store', '1 Main St', 'New York', 'NY', '10001', 'US', 0, '2026-01-01 00:00:00', 0)", id);
            db.Execute("INSERT INTO AddressGeoDatas (AddressId, Lat, Lng) VALUES ((SELECT MAX(id) FROM Addresses), @p0, @p1)", lat, lng);
            foreach (var orderType in new[] { 1, 2, 4 })
                db.Execute("INSERT INTO StoreOrderTypeHours (StoreId, OrderTypeId, SunOpen, SunClose, MonOpen, MonClose, TueOpen, TueClose, WedOpen, WedClose, ThuOpen, ThuClose, FriOpen, FriClose, SatOpen, SatClose, ServiceTimeInMins, TaxRate) VALUES (@p0, @p1, '00:00:00', '23:59:00', '00:00:00', '23:59:00', '00:00:00', '23:59:00', '00:00:00', '23:59:00', '00:00:00', '23:59:00', '00:00:00', '23:59:00', '00:00:00', '23:59:00', 15, '0')", id, orderType);
        }

        /// <summary>
        /// The UserInfo query value of a caller at the store (or at storeId).
        /// </summary>
        public static object UserInfo(int orderTypeId = 2, string token = null, Guid? storeId = null)
        {
            return new { UserId, Franchise = FranchiseId, StoreId = storeId ?? StoreId, OrderTypeId = orderTypeId, FirstName = "Ann", LastName = "Lee", Email = "ann@example.com", Token = token };
        }
    }
}
