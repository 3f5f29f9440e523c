using System.ComponentModel.DataAnnotations;

namespace BRASALIX.Models
{
    /// <summary>
    /// A way of receiving an order (delivery, carry-out, ...); WebOnly types are offered online.
    /// </summary>
    public class OrderType
    {
        [Key]
        public int Id { get; set; }
        public string Name { get; set; }
        public string LongName { get; set; }
        public int Sequence { get; set; }
        public bool WebOnly { get; set; }

        /// <summary>
        /// Minutes to quote when a store has no service time of its own for the order type.
        /// </summary>
        public static int DefaultServiceTime(int orderTypeId)
        {
            return orderTypeId == (int)OrderTypes.Delivery ? 45 : 15;
        }
    }
}
