/*
 * Contact form model: data annotations validate the email, name, message, store and phone fields,
 * and the constructor fills the store dropdown from the repository. Stores tagged ExternalUrl come
 * first, followed by the brand's other tagged stores sorted by nickname.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using BRASALIX.Models;


namespace BriveVex.Models
{
    public class ContactViewModel
    {
        [Required]
        [Display(Name = "Email Address")]
        [MaxLength(150, ErrorMessage = "The Email Address must be less than 150 characters")]
        [EmailAddress]
        public string email { get; set; }

        [Required]
        [Display(Name = "Name")]
        [MaxLength(100, ErrorMessage = "The Name field must be less than 100 characters")]
        public string fullname { get; set; }

        [Required]
        [Display(Name = "Message")]
        [MaxLength(500, ErrorMessage = "The Message can't contain more than 500 characters")]        
        public string message { get; set; }

        [Required(ErrorMessage = "Please select a valid store")]
        public Guid StoreId { get; set; }
        public Store SelectedStore { get; set; }
        public List<SelectListItem> ListOfStores { get; set; }

        /// <summary>
        /// The length limits and the pattern together require exactly ten digits with a non-zero
        /// first digit. For example, "5551234567" passes, while "0551234567" and "555-123-4567"
        /// fail.
        /// </summary>
        [Required]
        [DataType(DataType.PhoneNumber)]
        [MinLength(10, ErrorMessage ="Must be equal to 10 characters")]
        [MaxLength(10, ErrorMessage = "Must be equal to 10 characters")]
        [Display(Name = "Phone number")]
        [RegularExpression(@"^[1-9][0-9]\d*$",
                        ErrorMessage = "Invalid Number format")]
        public string PhoneNumber { get; set; }

        public HttpPostedFileBase file { get; set; }
        public string filePath { get; set; }

        public bool CallAboutCurrentOrder { get; set; }

        /// <summary>
        /// The queries run on every construction, including when MVC model binding creates the
        /// model, so the store list is rebuilt on each post.
        /// </summary>
        public ContactViewModel()
        {
            // The franchise is looked up by the configured brand name, and both store queries
            // filter on its id.
            var franchise = Uow.Instance.RepoOf<Franchise>().GetById(AppSettings.BrandName);

            // Stores with null or empty Tags match neither query and never appear in the list.
            // ExternalUrl stores keep repository order; the rest are sorted by NickName and
            // appended after them.
            var lstOfStoreOrdered = Uow.Instance.RepoOf<Store>().Get(s => !string.IsNullOrEmpty(s.Tags) && s.Tags.Contains("ExternalUrl") && s.FranchiseId == franchise.id).ToList();
            var orderedStores = Uow.Instance.RepoOf<Store>().Get(s => s.FranchiseId == franchise.id && !String.IsNullOrEmpty(s.Tags) && !s.Tags.Contains("ExternalUrl")).ToList().OrderBy(o => o.NickName);
            lstOfStoreOrdered.AddRange(orderedStores);
            ListOfStores = new List<SelectListItem>();
            foreach (var store in lstOfStoreOrdered)
            {
                // The option value is the store id as a string, which binds back to StoreId on
                // post.
                ListOfStores.Add(new SelectListItem { Value = store.id.ToString(), Text = store.NickName });
            }
        }

    }

}
