/*
 * Holds one process-wide set of three menu lists, created at type initialization and reached only
 * through Instance.
 */
using System.Collections.Generic;

namespace BRASALIX.Models
{
    public class Navigation
    {
        public static Navigation Instance { get { return _instance; } }

        /// <summary>
        /// The constructor is private, so Instance is the only object; the lists start empty but
        /// their setters allow replacement.
        /// </summary>
        private Navigation()
        {
            TopMenu = new List<IMenuItem>();
            MainMenu = new List<IMenuItem>();
            SiteMenu = new List<IMenuItem>();
        }

        public List<IMenuItem> TopMenu { get; set; }
        public List<IMenuItem> MainMenu { get; set; }
        public List<IMenuItem> SiteMenu { get; set; }

        private static Navigation _instance = new Navigation();
    }
}
