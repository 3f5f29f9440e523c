using System.Xml.Serialization;

namespace BRASALIX.Utility.Payment
{
    /// <summary>
    /// Address-check data. An empty field is left out of the XML rather than sent as an empty
    /// element.
    /// </summary>
    public class AVS
    {
        /// <summary>
        /// Card Holders Numeric Street Address Including Dots (.) Slashes (/) And Hypens (-). 
        /// Do Not Include Letters Such As B or A. 
        /// Numbers Only. 20 Characters.
        /// </summary>
        public string Address { get; set; }
        /// <summary>
        /// Card Holders Numeric Billing ZipCode. Numbers Only.
        /// </summary>
        public string Zip { get; set; }

        /// <summary>
        /// This is used by the XMLSerializer to dynamically serialize node
        /// </summary>
        /// <returns></returns>
        public bool ShouldSerializeZip()
        {
            // Mercury creates an AVS only when the zip is non-empty, but the address may still be
            // empty and is then omitted.
            return !string.IsNullOrEmpty(Zip);
        }

        /// <summary>
        /// This is used by the XMLSerializer to dynamically serialize node
        /// </summary>
        /// <returns></returns>
        public bool ShouldSerializeAddress()
        {
            return !string.IsNullOrEmpty(Address);
        }
    }
}
