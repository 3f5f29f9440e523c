/*
 * Builds payment processor clients for a store by resolving a processor type name from the store's
 * credit or gift processor record, creating an instance by reflection and copying credentials and
 * service URLs onto it. Every factory first rejects a null store, then resolves the type through
 * ObjectTypeResolver and creates it with Activator. The card-service factories parse
 * slash-separated id and login strings from the store. The hosted and gift payment factories read
 * credentials from the store's active StorePaymentProcessor entry, or else from store-level key
 * fields chosen by processor name. Nothing is shared between calls, and each call returns a fresh
 * instance.
 */
using BRASALIX.Models;
using BRASALIX.Utility;
using BRASALIX.Utility.Payment;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Configuration;
using Web.Utility;

namespace BriveVex
{
    /// <summary>
    /// Holds only static factory methods and keeps no state of its own.
    /// </summary>
    public class PaymentService
    {


        public static ICreditCardService GetCreditCardService(Store store)
        {
            if (store == null)
            {
                throw new Exception("Can't resolve GiftCard Processor without a Store");
            }

            // The type name comes from the store's credit processor record, and a null result is
            // turned into an exception naming the store number.
            Type cardProcessorType = Web.Utility.ObjectTypeResolver.ResolveTypeByName(store.OnlineCreditProcessor.ProcessorTypeName);

            if (cardProcessorType == null)
            {
                throw new Exception("Can't resolve Credit Card Processor for store " + store.StoreNumber);
            }

            // The as cast gives null when the resolved type does not implement ICreditCardService,
            // so the assignment on the next line depends on the configured type implementing it.
            ICreditCardService cardService = Activator.CreateInstance(cardProcessorType) as ICreditCardService;

            // The operator id is the same constant for every store.
            cardService.OperatorId = "9999";

            if (String.IsNullOrEmpty(store.OnlineCreditMerchantId))
            {
                throw new Exception("Store missing Online CreditCard MerchantId");
            }
            // The merchant id has the form "id" or "id/key": "M100/K7" gives MerchantId "M100" and
            // MerchantKey "K7", while "M100" leaves MerchantKey unset, and any parts after the
            // second are ignored.
            string[] creditMerchantIdString = store.OnlineCreditMerchantId.Split('/');

            cardService.MerchantId = creditMerchantIdString[0];

            if (creditMerchantIdString.Length > 1)
            {
                cardService.MerchantKey = creditMerchantIdString[1];
            }

            // The login is optional and split the same way, so "user/pass" sets both UserId and
            // Password, while a value without a slash sets only UserId.
            if (!String.IsNullOrEmpty(store.OnlineCreditLogin))
            {
                string[] creditLoginString = store.OnlineCreditLogin.Split('/');
                cardService.UserId = creditLoginString[0];

                if (creditLoginString.Length > 1)
                {
                    cardService.Password = creditLoginString[1];
                }
            }

            // Both URLs come from the processor record rather than from the store itself.
            cardService.PrimaryServiceURL = store.OnlineCreditProcessor.OnlinePrimaryURL;
            cardService.SecondaryServiceURL = store.OnlineCreditProcessor.OnlineSecondaryURL;

            return cardService;
        }

        /// <summary>
        /// Follows the same steps as GetCreditCardService but reads the gift processor, gift
        /// merchant id and gift login fields.
        /// </summary>
        public static IGiftCardService GetGiftCardService(Store store)
        {
            if (store == null)
            {
                throw new Exception("Can't resolve GiftCard Processor without a Store");
            }

            Type cardProcessorType = Web.Utility.ObjectTypeResolver.ResolveTypeByName(store.OnlineGiftProcessor.ProcessorTypeName);

            if (cardProcessorType == null)
            {
                throw new Exception("Can't resolve GiftCard Processor for store " + store.StoreNumber);
            }

            IGiftCardService cardService = Activator.CreateInstance(cardProcessorType) as IGiftCardService;

            cardService.OperatorId = "9999";

            // Uses the same "id/key" split rule as the credit merchant id.
            string[] giftMerchantIdString = store.OnlineGiftMerchantId.Split('/');

            cardService.MerchantId = giftMerchantIdString[0];

            if (giftMerchantIdString.Length > 1)
            {
                cardService.MerchantKey = giftMerchantIdString[1];
            }

            if (!String.IsNullOrEmpty(store.OnlineGiftLogin))
            {
                string[] giftLoginString = store.OnlineGiftLogin.Split('/');
                cardService.UserId = giftLoginString[0];

                if (giftLoginString.Length > 1)
                {
                    cardService.Password = giftLoginString[1];
                }
            }

            cardService.PrimaryServiceURL = store.OnlineGiftProcessor.OnlinePrimaryURL;

            cardService.SecondaryServiceURL = store.OnlineGiftProcessor.OnlineSecondaryURL;

            return cardService;
        }

        /// <summary>
        /// Yields null unless the credit processor type name equals the full type name below
        /// exactly, because the string comparison is case-sensitive. No credentials or URLs are set
        /// on the instance it returns.
        /// </summary>
        public static IHostedPaymentConnect GetHostedPaymentConnectService(Store store)
        {

            if (store == null)
            {
                throw new Exception("Can't resolve GiftCard Processor without a Store");
            }
            IHostedPaymentConnect pc = null;
            if (!String.IsNullOrEmpty(store.OnlineCreditProcessor.ProcessorTypeName))
            {
                if (store.OnlineCreditProcessor.ProcessorTypeName == "BRASALIX.Utility.Payment.HostedPaymentConnect")
                {
                    Type cardProcessorType = Web.Utility.ObjectTypeResolver.ResolveTypeByName(store.OnlineCreditProcessor.ProcessorTypeName);
                    if (cardProcessorType == null)
                    {
                        throw new Exception("Can't resolve GiftCard Processor for store " + store.StoreNumber);
                    }
                    pc = Activator.CreateInstance(cardProcessorType) as IHostedPaymentConnect;
                }
            }

            return pc;
        }

        /// <summary>
        /// Yields null when the credit processor has no type name or when the resolved type does
        /// not implement IGenericHostedPaymentService. Otherwise the URL and credentials are filled
        /// in below.
        /// </summary>
        public static IGenericHostedPaymentService GetGenericHostedPaymentService(Store store)
        {

            if (store == null)
            {
                throw new Exception("Can't resolve CreditCard Processor without a Store");
            }
            IGenericHostedPaymentService pgm = null;
            if (!String.IsNullOrEmpty(store.OnlineCreditProcessor.ProcessorTypeName))
            {
                Type cardProcessorType = Web.Utility.ObjectTypeResolver.ResolveTypeByName(store.OnlineCreditProcessor.ProcessorTypeName);
                if (cardProcessorType == null)
                {
                    throw new Exception("Can't resolve CreditCard Processor for store " + store.StoreNumber);
                }
                pgm = Activator.CreateInstance(cardProcessorType) as IGenericHostedPaymentService;

            }

            if (pgm != null)
            {
                pgm.url = store.OnlineCreditProcessor.OnlinePrimaryURL;
                // Takes the first active StorePaymentProcessor whose OnlineProcessorId matches the
                // store's credit processor id. If several match, enumeration order decides which
                // one is used.
                StorePaymentProcessor spp = store.PaymentProcessors.Where(s => s.OnlineProcessorId == store.OnlineCreditProcessorId && s.IsActive == true).FirstOrDefault();
                if (spp != null)
                {



                    pgm.username = spp.UserName;
                    pgm.password = spp.Password;

                    // Each key is looked up as a public property name on the concrete type, and
                    // its string value is converted with Convert.ChangeType to that property's
                    // type. Keys with no matching property are skipped, and a value that cannot be
                    // converted throws.
                    if (spp.AdditionalDataDictionary != null && spp.AdditionalDataDictionary.Any())
                    {
                        foreach (KeyValuePair<string, string> dataField in spp.AdditionalDataDictionary)
                        {
                            PropertyInfo pi = pgm.GetType().GetProperty(dataField.Key);
                            if (pi != null)
                                pi.SetValue(pgm, Convert.ChangeType(dataField.Value, pi.PropertyType), null);
                        }

                        // The store number is passed only when additional data exists. With an
                        // empty or null dictionary, SetAdditionalData is never called.
                        var stringDictionary = new Dictionary<string, string>();
                        stringDictionary.Add("storenumber", store.StoreNumber);
                        pgm.SetAdditionalData(stringDictionary);
                    }
                }
                //check for heart and clearents old non-generic parameters
                else if (store.HeartLandPrivateKey != null && store.OnlineCreditProcessor.Name.ToLower() == "Heartland".ToLower())
                {
                    // Used only when no active processor entry matched. The name is compared
                    // case-insensitively by lowering both sides, and here the public key becomes
                    // the username and the private key becomes the password.
                    pgm.username = store.HeartLandPublicKey;
                    pgm.password = store.HeartLandPrivateKey;

                }
                else if (store.ClearentPrivateKey != null && store.OnlineCreditProcessor.Name.ToLower() == "Clearent".ToLower())
                {
                    // Same fallback for the second processor name, again taken only when its
                    // private key is not null.
                    pgm.username = store.ClearentPublicKey;
                    pgm.password = store.ClearentPrivateKey;
                }

            }
            return pgm;
        }

        /// <summary>
        /// Gift counterpart of GetGenericHostedPaymentService, driven by the store's gift processor
        /// and OnlineGiftProcessorId.
        /// </summary>
        public static IGiftCardPaymentService GetGiftPaymentService(Store store)
        {

            if (store == null)
            {
                throw new Exception("Can't resolve GiftCard Processor without a Store");
            }
            IGiftCardPaymentService pgm = null;
            if (!String.IsNullOrEmpty(store.OnlineGiftProcessor.ProcessorTypeName))
            {
                Type cardProcessorType = Web.Utility.ObjectTypeResolver.ResolveTypeByName(store.OnlineGiftProcessor.ProcessorTypeName);
                if (cardProcessorType == null)
                {
                    throw new Exception("Can't resolve GiftCard Processor for store " + store.StoreNumber);
                }
                pgm = Activator.CreateInstance(cardProcessorType) as IGiftCardPaymentService;
            }

            if (pgm != null)
            {
                pgm.url = store.OnlineGiftProcessor.OnlinePrimaryURL;
                // Matches entries on OnlineGiftProcessorId, so a store can keep separate active
                // entries for its credit processor and its gift processor.
                StorePaymentProcessor spp = store.PaymentProcessors.Where(s => s.OnlineProcessorId == store.OnlineGiftProcessorId && s.IsActive == true).FirstOrDefault();
                if (spp != null)
                {



                    pgm.username = spp.UserName;
                    pgm.password = spp.Password;

                    // Applies the same property mapping by name and type conversion as the credit
                    // path.
                    if (spp.AdditionalDataDictionary != null && spp.AdditionalDataDictionary.Any())
                    {
                        foreach (KeyValuePair<string, string> dataField in spp.AdditionalDataDictionary)
                        {
                            PropertyInfo pi = pgm.GetType().GetProperty(dataField.Key);
                            if (pi != null)
                                pi.SetValue(pgm, Convert.ChangeType(dataField.Value, pi.PropertyType), null);
                        }

                        var stringDictionary = new Dictionary<string, string>();
                        stringDictionary.Add("storenumber", store.StoreNumber);
                        pgm.SetAdditionalData(stringDictionary);
                    }
                }
                else if (store.HeartLandPrivateKey != null && store.OnlineGiftProcessor.Name.ToLower() == "Heartland".ToLower())
                {
                    pgm.username = store.HeartLandPrivateKey;
                    pgm.password = store.HeartLandPublicKey;

                }
                else if (store.ClearentPrivateKey != null && store.OnlineGiftProcessor.Name.ToLower() == "Clearent".ToLower())
                {
                    pgm.username = store.ClearentPrivateKey;
                    pgm.password = store.ClearentPublicKey;
                }

            }
            // Null when no gift processor type name is configured or the type does not implement
            // IGiftCardPaymentService.
            return pgm;
        }
    }
}
