using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A saved shopping cart; Data is the cart's XML and Id the cart's id.
    /// </summary>
    public class Cart
    {
        [Key]
        public Guid Id { get; set; }
        public string Data { get; set; }
    }
}
