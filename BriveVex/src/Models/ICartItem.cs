/*
 * Describes a cart item with four tax flags, each paired with a rate, plus a calorie count and
 * SetStore, which takes a store id and optional price, order type, zone rate and dealBuilderPlus
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Web.Mvc;
using BRASALIX.Models;


namespace BriveVex.Models
{
    public interface ICartItem
    {
        bool Tax1 { get; set; }
        bool Tax2 { get; set; }
        bool Tax3 { get; set; }
        bool Tax4 { get; set; }
        decimal TaxRate1 { get; set; }
        decimal TaxRate2 { get; set; }
        decimal TaxRate3 { get; set; }
        decimal TaxRate4 { get; set; }
        int Calorie { get; set; }
        void SetStore(Guid storeId, bool SetPrice = false, long? OrderTypeId = null, string ZoneRate = null, List<int> dealBuilderPlus = null);
    }
}
