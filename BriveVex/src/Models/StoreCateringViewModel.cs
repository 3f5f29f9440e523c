/*
 * Holds the fields of a store catering request form and checks them with data annotations. These
 * cover contact details, the event type, head count, the event date and time, the delivery time
 * and address, and a chosen store. Each time is kept as separate hour, minute and meridiem
 * strings.
 */
using BRASALIX.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;
using System.Web.Mvc;

namespace BriveVex.Models
{
    public class StoreCateringViewModel
    {
        [Required]
        [Display(Name = "First Name")]
        public string FirstName { get; set; }

        [Required]
        [Display(Name = "Last Name")]
        public string LastName { get; set; }

        [EmailAddress]
        [Required(ErrorMessage = "Email address required")]
        [DataType(DataType.EmailAddress)]
        [Display(Name = "Email address")]
        public string Email { get; set; }

        /// <summary>
        /// Together, the length limits and the pattern accept exactly ten digits with a nonzero
        /// first digit. "5551234567" passes, while "0551234567" and "555-123-4567" fail.
        /// </summary>
        [Required]
        [DataType(DataType.PhoneNumber)]
        [MinLength(10, ErrorMessage = "Must be equal to 10 characters")]
        [MaxLength(10, ErrorMessage = "Must be equal to 10 characters")]
        [Display(Name = "Phone number")]
        [RegularExpression(@"^[1-9][0-9]\d*$", ErrorMessage = "Invalid Number format")]
        public string PhoneNumber { get; set; }

        [Display(Name = "Type of Event")]
        [Required]
        public int CateringEventId { get; set; }

        /// <summary>
        /// This list, like StoreId and ListOfStores, carries no validation attributes.
        /// </summary>
        public   List<CateringEvent> CateringEventList { get; set; }

        [Display(Name = "Business/Organization Name")]
        public string OrganizationName { get; set; }

        [Display(Name = "Number of People")]
        [Required]
        public int NumberOfPeople { get; set; }

        /// <summary>
        /// DisplayFormat applies the month/day/year pattern in edit fields as well as on display.
        /// </summary>
        [Display(Name = "Date of Event")]
        [Required]
        [DisplayFormat(ApplyFormatInEditMode = true, DataFormatString = "{0:MM/dd/yyyy}")]
        public DateTime EventDate { get; set; }

        /// <summary>
        /// The hour is a string checked by its character count, so it accepts 1 to 12 characters.
        /// EventMeridiem below has no attributes and may be left null.
        /// </summary>
        [Required]
        [DataType(DataType.PhoneNumber)]
        [MinLength(1, ErrorMessage = "Must be equal to 10 characters")]
        [MaxLength(12 , ErrorMessage = "Must be equal to 10 characters")]
        [Display(Name="Hour")]
        public string EventHour { get; set; }

        /// <summary>
        /// MinLength and MaxLength count characters here, not the numeric minute value.
        /// </summary>
        [Required]
        [MinLength(0, ErrorMessage = "Must be equal to 10 characters")]
        [MaxLength(59, ErrorMessage = "Must be equal to 10 characters")]
        [Display(Name = "Minute")]
        public string EventMinute { get; set; }

        public string EventMeridiem { get; set; }

        /// <summary>
        /// Delivery time follows the same hour, minute and meridiem rules as the event time.
        /// </summary>
        [Required]
        [DataType(DataType.PhoneNumber)]
        [MinLength(1, ErrorMessage = "Must be equal to 10 characters")]
        [MaxLength(12, ErrorMessage = "Must be equal to 10 characters")]
        [Display(Name = "Hour")]
        public string DeliveryHour { get; set; }

        [Required]
        [MinLength(0, ErrorMessage = "Must be equal to 10 characters")]
        [MaxLength(59, ErrorMessage = "Must be equal to 10 characters")]
        [Display(Name = "Minute")]
        public string DeliveryMinute { get; set; }

        public string DeliveryMeridiem { get; set; }

        [Display(Name = "Number of People")]
        [Required]
        public bool IsFoodDelivery { get; set; }

        [Display(Name = "Street Address")]
        [Required]
        public string StreetAddress { get; set; }

        [Display(Name = "Street Address 2")]
        public string StreetAddress2 { get; set; }

        [Display(Name = "City")]
        [Required]
        public string City { get; set; }

        [Display(Name = "State")]
        [Required]
        public string State { get; set; }

        [Display(Name = "Zip")]
        [Required]
        public string Zip { get; set; }


        [Display(Name = "Store")]
        public Guid StoreId { get; set; }

        public  List<SelectListItem> ListOfStores { get; set; }
    }
}
