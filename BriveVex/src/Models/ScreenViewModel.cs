/*
 * Pairs one form screen header with its list of body entries for a view.
 */
using BRASALIX.Models;
using BRASALIX.Models.EntityModel;
using System.Collections.Generic;
using System.Web;

namespace BriveVex.Models
{
    public class ScreenViewModel
    {
        public FormScreenHeader Header { get; set; }
        public List<FormScreenBody> Body { get; set; }
    }
}
