/*
 * Backs an employment application form: attributes validate the applicant's own fields, and the
 * constructor fills every checkbox list with its choices so the form can render them. Positions
 * and days of the week start from fixed comma-separated lists, and some values of
 * AppSettings.BrandName swap in other lists. Locations come from the store repository for the
 * franchise looked up by that brand name. Each option's Display and ID are its trimmed text,
 * except locations, whose ID is the store id. Building the model reads data through Uow.Instance,
 * so the data layer must be available.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using BRASALIX.Models;

namespace BriveVex.Models
{
    public class EmploymentViewModel
    {
        [Required]
        [Display(Name = "First Name")]
        public String FirstName { get; set; }
        [Required]
        [Display(Name = "Last Name")]
        public String LastName { get; set; }
        [EmailAddress]
        [Required(ErrorMessage = "Email address required")]
        [DataType(DataType.EmailAddress)]
        [Display(Name = "Email address")]
        public string Email { get; set; }
        /// <summary>
        /// MinLength and MaxLength are both 10, so exactly ten characters are needed. The pattern
        /// allows only digits with a first digit from 1 to 9, so "5551234567" passes and
        /// "0551234567" fails.
        /// </summary>
        [Required]
        [DataType(DataType.PhoneNumber)]
        [MinLength(10, ErrorMessage = "Must be equal to 10 characters")]
        [MaxLength(10, ErrorMessage = "Must be equal to 10 characters")]
        [Display(Name = "Phone number")]
        [RegularExpression("^[1-9][0-9]\\d*$", ErrorMessage = "Invalid Number format")]
        public string PhoneNumber { get; set; }
        [Display(Name = "Have we ever employed you before?")]
        public bool WorkedAtFranchise { get; set; }
        [Display(Name = "What year(s) and store address have you worked?")]
        public string WorkedAtDescription { get; set; }
        /// <summary>
        /// This field has no Required attribute, but a non-nullable DateTime always holds a value.
        /// The constructor sets it to the current local time, and it is shown as day/month/year,
        /// also when editing.
        /// </summary>
        [Display(Name = "Do you have a specific date to start?*")]
        [DisplayFormat(DataFormatString = "{0:dd/MM/yyyy}", ApplyFormatInEditMode = true)]
        public DateTime DateofJoining { get; set; }
        [Display(Name = "Tell us why you want to be a part of our team.*")]
        public string TellUsDescription { get; set; }
        [Display(Name = "What position(s) are you considering?*")]
        [Required]
        public List<CheckBoxListItem> ListGetPositionApply { get; set; }
        [Display(Name = "What is your age group?*")]
        [Required]
        public List<CheckBoxListItem> ListAge { get; set; }
        [Display(Name = "What days of the week are you available to work?*")]
        [Required]
        public List<CheckBoxListItem> ListDaysOfWeek { get; set; }
        [Display(Name = "Do you prefer days or evenings?*")]
        [Required]
        public List<CheckBoxListItem> ListDayEvening { get; set; }
        [Display(Name = "What location(s) are you applying for?*")]
        [Required]
        public List<CheckBoxListItem> ListLocationApply { get; set; }
        public EmploymentViewModel()
        {
            DateofJoining = DateTime.Now;


            // The verbatim string spans several lines, so each piece after Split carries a newline
            // and indentation. The Trim calls in the loop below remove them.
            string[] Positionlist = @"Counter Staff,
                                    Cook,
                                    Driver,
                                    Shift Lead,
                                    Bartender,
                                    Assistant Manager,
                                    General Manager".Split(',');
            // Both sides are uppercased, so any casing of these two brand names matches here. The
            // days check below compares exactly, so only "GarviLor" with that exact casing removes
            // Monday.
            if (BRASALIX.Models.AppSettings.BrandName.ToUpper() == "GarviLor".ToUpper() || BRASALIX.Models.AppSettings.BrandName.ToUpper() == "Freeze".ToUpper())
            {
                Positionlist = @"Counter Staff,
                                    Cook,
                                    Shift Lead,
                                    Assistant Manager,
                                    Marketing Manager".Split(',');
            }
            ListGetPositionApply = new List<CheckBoxListItem>();
            foreach (string item in Positionlist)
            {
                ListGetPositionApply.Add(new CheckBoxListItem { Display = item.Trim(), ID = item.Trim() });
            }

            string[] AgeList = @"I'm 15, I'm 16 or 17 years old,
                           I'm 18 years or older".Split(',');
            ListAge = new List<CheckBoxListItem>();
            foreach (string item in AgeList)
            {
                ListAge.Add(new CheckBoxListItem { Display = item.Trim(), ID = item.Trim() });
            }

            string[] DaysOfWeek = @"Monday,
                           Tuesday,
                           Wednesday,
                           Thursday,
                           Friday,
                           Saturday,
                           Sunday".Split(',');
            if (BRASALIX.Models.AppSettings.BrandName == "GarviLor")
            {
                DaysOfWeek = @"Tuesday,
                           Wednesday,
                           Thursday,
                           Friday,
                           Saturday,
                           Sunday".Split(',');
            }
            ListDaysOfWeek = new List<CheckBoxListItem>();
            foreach (string item in DaysOfWeek)
            {
                ListDaysOfWeek.Add(new CheckBoxListItem { Display = item.Trim(), ID = item.Trim() });
            }


            // The franchise is looked up by passing the brand name string as the key to GetById,
            // and its id then selects the stores below.
            BRASALIX.Models.Franchise frnc = Uow.Instance.RepoOf<BRASALIX.Models.Franchise>().GetById(BRASALIX.Models.AppSettings.BrandName);

            // Stores tagged "ExternalUrl" are fetched first, then the franchise's other tagged
            // stores; a store with empty Tags matches neither query. The merged list is sorted by
            // NickName, and because OrderBy is stable, stores with the same NickName keep the
            // tagged-first order.
            List<BRASALIX.Models.Store> lstStore = Uow.Instance.RepoOf<BRASALIX.Models.Store>().Get(s => !string.IsNullOrEmpty(s.Tags) && s.Tags.Contains("ExternalUrl") && s.FranchiseId == frnc.id).ToList();
            List<BRASALIX.Models.Store> lstStore2 = Uow.Instance.RepoOf<BRASALIX.Models.Store>().Get(s => s.FranchiseId == frnc.id && !string.IsNullOrEmpty(s.Tags) && !s.Tags.Contains("ExternalUrl")).ToList();
            lstStore.AddRange(lstStore2);
            ListLocationApply = new List<CheckBoxListItem>();
            foreach (var item in lstStore.OrderBy(o => o.NickName))
            {
                // The label becomes, for example, "Downtown  (12)", with two spaces before the
                // parenthesis. The ID is the store id as text, so selected locations post back as
                // store ids.
                ListLocationApply.Add(new CheckBoxListItem { Display = item.NickName.Trim() + "  (" + item.StoreNumber.Trim() + ")", ID = item.id.ToString() });
            }
            // The day/evening preference has three fixed options, each using the same text for
            // Display and ID.
            ListDayEvening = new List<CheckBoxListItem>();
            ListDayEvening.Add(new CheckBoxListItem { Display = "Days", ID = "Days" });
            ListDayEvening.Add(new CheckBoxListItem { Display = "Evenings", ID = "Evenings" });
            ListDayEvening.Add(new CheckBoxListItem { Display = "Both", ID = "Both" });

        }
    }
}
