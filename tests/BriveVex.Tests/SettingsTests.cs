/*
 * Calls SettingsController and AccountController against fresh TestDb databases and checks which
 * franchise settings, resource texts and franchises they answer. Rows for OtherFranchise are
 * inserted beside the seed franchise's rows, so each test also shows that another franchise's data
 * stays out. Most actions run through db.Ready, which names the seed caller. SetAppResource
 * instead needs an HttpContext whose request maps paths into the site folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Web.Http.Results;
using BRASALIX.Models;
using BriveVex.Controllers;
using Xunit;
using static BriveVex.Tests.TestDb;

namespace BriveVex.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Static, so one value serves every test in the class; only its difference from the seed
        /// franchise matters.
        /// </summary>
        static readonly Guid OtherFranchise = Guid.NewGuid();

        [Fact]
        public void SettingsAreTheFranchisesWithTheStoresOverriding()
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                // The franchise rows give ShowCalories=false and Currency=USD, and the caller's
                // store overrides ShowCalories with true. The master store's EUR and the other
                // franchise's Tips must not apply.
                db.Execute("INSERT INTO FranchiseSettings (FranchiseId, StoreId, SettingKey, SettingValue) VALUES (@p0, NULL, 'ShowCalories', 'false'), (@p0, NULL, 'Currency', 'USD'), (@p0, @p1, 'ShowCalories', 'true'), (@p0, @p2, 'Currency', 'EUR'), (@p3, NULL, 'Tips', 'on')",
                    Seed.FranchiseId, Seed.StoreId, Seed.MasterStoreId, OtherFranchise);
                var settings = Json(db.Ready(new SettingsController()).Get());
                Assert.Equal(new[] { "Currency=USD", "ShowCalories=true" }, settings.Select(s => s["SettingKey"] + "=" + s["SettingValue"]));
            }
        }

        [Fact]
        public void GetResourceAnswersTheFranchisesTexts()
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                db.Execute("INSERT INTO FranchiseResources (FranchiseId, ResourceKey, ResourceValue) VALUES (@p0, 'Calorie', 'Cal'), (@p1, 'Calorie', 'kcal')", Seed.FranchiseId, OtherFranchise);
                Assert.Equal("Cal", (string)Json(db.Ready(new SettingsController()).GetResource()).Single()["ResourceValue"]);
            }
        }

        [Fact]
        public void SetAppSettingAnswersTheAppSettings()
        {
            using (new TestDb())
            {
                // This action's result is a bare list of FranchiseSetting wrapped in Ok rather
                // than an HttpResponseModel, so Json cannot read it.
                var settings = ((OkNegotiatedContentResult<List<FranchiseSetting>>)new SettingsController().SetAppSetting()).Content;
                Assert.Equal("BriveVex", settings.Single(s => s.SettingKey == "BrandName").SettingValue);
                Assert.DoesNotContain(settings, s => s.SettingKey == "TokenSecret" || s.SettingKey == "ArcGisMapApiKey");
            }
        }

        /// <summary>
        /// A request of the site's folder, so that ~/AppResources maps to the site's files.
        /// </summary>
        class SiteRequest : SimpleWorkerRequest
        {
            /// <summary>
            /// Goes five levels up from the test output folder to the BriveVex site folder. MapPath
            /// then appends any path straight onto that folder, so "/AppResources" becomes the
            /// folder followed by "/AppResources".
            /// </summary>
            static readonly string Site = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../BriveVex"));
            public SiteRequest() : base("/", Site, "", "", new StringWriter()) { }
            public override string MapPath(string path) { return Site + path; }
        }

        [Fact]
        public void SetAppResourceStoresTheFilesTextsAndSetPaymentProcessorResourceOnlyReads()
        {
            using (var db = new TestDb())
            {
                HttpContext.Current = new HttpContext(new SiteRequest());
                // Set only around the two calls and cleared in finally, so tests that run later do
                // not see this virtual path.
                AppDomain.CurrentDomain.SetData(".appVPath", "/");
                try
                {
                    Assert.IsType<OkResult>(new SettingsController().SetAppResource());
                    // SetPaymentProcessorResource answers Ok, yet the count below must show that
                    // it inserted no PaymentProcessorResources row.
                    Assert.IsType<OkResult>(new SettingsController().SetPaymentProcessorResource());
                }
                finally { AppDomain.CurrentDomain.SetData(".appVPath", null); }
                Assert.Equal("Cal", db.Scalar("SELECT ResourceValue FROM FranchiseResources WHERE FranchiseId = '5dbf5c95-40d5-e711-80cb-bc764e1097a4' AND ResourceKey = 'Calorie'"));
                Assert.Equal(0L, db.Scalar("SELECT COUNT(*) FROM PaymentProcessorResources"));
            }
        }

        [Fact]
        public void ActiveFranchisesAndTheCallersFranchise()
        {
            using (var db = new TestDb())
            {
                Seed.Franchise(db);
                db.Execute("INSERT INTO Franchises (id, brandname, Active) VALUES (@p0, 'Closed', 0)", OtherFranchise);
                // The provider's "Franchise" entry is invalidated after the rows are inserted and
                // before ActiveFranchises runs.
                new SqlDependancyCacheProvider("SQLCache", "P_Franchise").Invalidate("Franchise");
                // Only the seed franchise is expected, because the inserted franchise has Active
                // 0.
                Assert.Equal(new[] { Seed.FranchiseId }, Json(new SettingsController().ActiveFranchises()).Select(f => (Guid)f["id"]));
                Assert.Equal("BriveVex", (string)Json(db.Ready(new AccountController()).GetFranchise())["brandname"]);
            }
        }
    }
}
