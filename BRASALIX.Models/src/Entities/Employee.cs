using System;
using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A store employee (e.g. a driver); PosNumber is the number the POS assigns to checks.
    /// </summary>
    public class Employee
    {
        [Key]
        public int id { get; set; }
        public Guid UserId { get; set; }
        public string PosNumber { get; set; }
    }
}
