/*
 * Checks request handling around the controllers: the resources filter that Ready runs, reading
 * the caller from a request, and the round trip of TokenManager tokens. The filter test runs two
 * requests in a row to show that the loaded texts follow each request's franchise.
 */
using System;
using System.Net.Http;
using System.Security.Claims;
using BriveVex.Controllers;
using BriveVex.Models;
using Web.Utility;
using Xunit;

namespace BriveVex.Tests
{
    public class StartupTests
    {
        [Fact]
        public void ResourcesFilterLoadsTheRequestsFranchiseAndPaymentTexts()
        {
            using (var db = new TestDb())
            {
                // Neither first nor second has a Franchises row; only their resources are
                // inserted.
                Guid first = Guid.NewGuid(), second = Guid.NewGuid(), store = Guid.NewGuid();
                Seed.Franchise(db);
                Seed.Store(db, store, "200", "Uptown", 40.8, -73.95);
                db.Execute("UPDATE Stores SET OnlineCreditProcessorId = 6 WHERE id = @p0", store);
                db.Execute("INSERT INTO FranchiseResources (FranchiseId, ResourceKey, ResourceValue) VALUES (@p0, 'Welcome', 'Hello'), (@p1, 'Welcome', 'Hi there')", first, second);
                db.Execute("INSERT INTO PaymentProcessorResources (PaymentProcessorId, ResourceKey, ResourceValue) VALUES (6, 'Declined', 'Card declined')");
                // The store is passed so the filter can reach processor 6 through the store's
                // OnlineCreditProcessorId.
                db.Ready(new OrderController(), new { Franchise = first, StoreId = store });
                Assert.Equal("Hello", ResourceManager.Instance["Resource"]["Welcome"]);
                Assert.Equal("Card declined", ResourceManager.Instance["HeartlandServiceErrorMessage"]["Declined"]);
                // A second request for another franchise must replace the Welcome text instead of
                // keeping the first franchise's text.
                db.Ready(new OrderController(), new { Franchise = second });
                Assert.Equal("Hi there", ResourceManager.Instance["Resource"]["Welcome"]);
            }
        }

        [Fact]
        public void RequestWithoutUserInfoNamesNoCaller()
        {
            Assert.Null(Common.GetUserInfoFromRequest(new HttpRequestMessage(HttpMethod.Get, "http://localhost/api/ShoppingCart")));
        }

        [Fact]
        public void TokenCarriesTheUserNameAndIdAndFailsWhenTampered()
        {
            var token = TokenManager.GenerateToken("ann@example.com", Seed.UserId.ToString());
            Assert.Equal("ann@example.com", TokenManager.ValidateToken(token));
            Assert.Equal(Seed.UserId.ToString(), TokenManager.ClaimValueByType(token, ClaimTypes.SerialNumber));
            // Replacing the last two characters with BB or AA always changes the final one: a
            // token ending in A gets B, and any other token gets A.
            var tampered = token.Substring(0, token.Length - 2) + (token.EndsWith("A") ? "BB" : "AA");
            Assert.Null(TokenManager.ValidateToken(tampered));
            Assert.Null(TokenManager.ClaimValueByType(tampered, ClaimTypes.SerialNumber));
        }
    }
}
