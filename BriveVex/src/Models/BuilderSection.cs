/*
 * BuilderSection pairs a title with a list of BuilderItemSection entries, and each entry holds a
 * type, a title and display flags that its creator sets.
 */
using BRASALIX.Models;
using BRASALIX.Utility;
using System;
using System.Collections.Generic;
using System.Web;

namespace BriveVex.Models
{
    public class BuilderSection
    {
        public string SectionTitle { get; set; }
        public List<BuilderItemSection> Sections { get; set; }
    }

    public class BuilderItemSection
    {
        public string Type { get; set; }
        public bool IsRadio { get; set; }
        public string Title { get; set; }
        public bool ShowExtraTopping { get; set; }
        public bool ShowSideSelection { get; set; }
        /// <summary>
        /// Gives the "sauce-cheese" class name when IsRadio is true and an empty string otherwise.
        /// </summary>
        public string rbCss
        {
            get
            {
                if (IsRadio)
                {
                    return "sauce-cheese";
                }

                return string.Empty;
            }
        }
    }
}
