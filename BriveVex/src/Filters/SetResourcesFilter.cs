using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using BriveVex.Controllers.Base;
using BriveVex.Models;
using Web.Utility;

namespace BriveVex.Filters
{
    /// <summary>
    /// Before each action of a BaseApiController, puts the request's franchise texts ("Resource")
    /// and its store's payment error texts (and Mercury's) into ResourceManager.Instance. Franchise
    /// and store come from the UserInfo query parameter, else from the Brand and Store headers.
    /// </summary>
    public class SetResourcesFilter : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            var controller = actionContext.ControllerContext.Controller as BaseApiController;
            if (controller == null)
                return;

            var request = actionContext.Request;
            Guid franchiseId = Guid.Empty, storeId = Guid.Empty;
            if (request.GetQueryNameValuePairs().Any(s => s.Key == "UserInfo"))
            {
                var userInfo = Common.GetUserInfoFromRequest(request);
                franchiseId = userInfo.Franchise;
                storeId = userInfo.StoreId;
            }
            if (franchiseId == Guid.Empty)
                Guid.TryParse(Common.GetBrandIdFromRequest(request), out franchiseId);
            if (storeId == Guid.Empty)
                Guid.TryParse(Common.GetStoreIdFromRequest(request), out storeId);

            if (franchiseId != Guid.Empty)
                Set(controller.LoadResources(franchiseId));
            if (storeId != Guid.Empty)
                Set(controller.LoadPaymentResources(storeId));
            // The gift-card paths read Mercury's texts whatever the store's processor is.
            Set(controller.LoadResources(1, "MercuryServiceErrorMessage"));
        }

        // Replaces whole tables, because ResourceManager.Load keeps tables already present.
        static void Set(Dictionary<string, StringDictionary> resources)
        {
            lock (ResourceManager.Instance)
            {
                foreach (var table in resources)
                    ResourceManager.Instance[table.Key] = table.Value;
            }
        }
    }
}
