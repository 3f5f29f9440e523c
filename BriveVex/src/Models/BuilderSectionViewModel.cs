/*
 * Builds up to three builder sections for a store's franchise and a category, which defaults to
 * "Pizza". The constructor loads the store, then its franchise, then that franchise's tabs row,
 * and parses each non-empty tab string into a BuilderSection. If any lookup finds nothing, the
 * properties that come after it stay null.
 */
using BRASALIX.Models;
using BRASALIX.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace BriveVex.Models
{
    public class BuilderSectionViewModel
    {
        public BuilderSectionViewModel(Guid storeId, string Category = "Pizza")
        {
            var store = Uow.Instance.RepoOf<Store>().GetById(storeId);
            if (store == null)
            {
                return;
            }

            var franchise = Uow.Instance.RepoOf<Franchise>().GetById(store.FranchiseId);
            if (franchise != null)
            {
                // The tabs row is matched by both franchise id and category, so one franchise can
                // hold different tab layouts per category.
                var tabs = Uow.Instance.Repo<FranchiseTabsRepository>().GetByFranchiseAndCategory(franchise.id, Category);
                if (tabs != null)
                {
                    FranchiseTabs = tabs;
                    if (!string.IsNullOrEmpty(tabs.Tab1))
                    {
                        BuilderSection1 = TransformSectionFromDb(tabs.Tab1Title, tabs.Tab1);
                    }

                    if (!string.IsNullOrEmpty(tabs.Tab2))
                    {
                        BuilderSection2 = TransformSectionFromDb(tabs.Tab2Title, tabs.Tab2);
                    }

                    if (!string.IsNullOrEmpty(tabs.Tab3))
                    {
                        BuilderSection3 = TransformSectionFromDb(tabs.Tab3Title, tabs.Tab3);
                    }
                }
            }
        }

        private BuilderSection TransformSectionFromDb(string title, string tab)
        {
            BuilderSection bs = new BuilderSection();
            if (!string.IsNullOrEmpty(tab))
            {
                bs.SectionTitle = title;
                bs.Sections = new List<BuilderItemSection>();
                // A tab is a list of ';'-separated segments, each with '|'-separated fields
                // Type|RB|Title|side|extra. The next line drops the empty segments that a trailing
                // ';' leaves behind.
                var sections = tab.Split(';');
                sections = sections.Where(s => !string.IsNullOrEmpty(s)).ToArray();
                foreach (var section in sections)
                {
                    var split = section.Split('|');
                    // Fields 0 to 2 must exist, or indexing throws. Only an exact "RB" in field 1
                    // marks a radio, and fields 3 and 4 count as true when present and non-empty.
                    // For example, "Sauce|RB|Sauce|y" gives IsRadio true, ShowSideSelection true
                    // and ShowExtraTopping false.
                    bs.Sections.Add(new BuilderItemSection { Type = split[0], IsRadio = split[1] == "RB" ? true : false, Title = split[2], ShowSideSelection = split.Count() > 3 && !string.IsNullOrEmpty(split[3]) ? true : false, ShowExtraTopping = split.Count() > 4 && !string.IsNullOrEmpty(split[4]) ? true : false });
                }

                return bs;
            }

            // Only reached for a null or empty tab, which the constructor's own checks already
            // exclude.
            return null;
        }

        private Dictionary<string, bool> GetTabSections(string tabData)
        {
            if (string.IsNullOrEmpty(tabData))
            {
                return null;
            }

            return null;
        }

        public BuilderSection BuilderSection1 { get; set; }
        public BuilderSection BuilderSection2 { get; set; }
        public BuilderSection BuilderSection3 { get; set; }

        public FranchiseTabs FranchiseTabs { get; set; }
    }
}
