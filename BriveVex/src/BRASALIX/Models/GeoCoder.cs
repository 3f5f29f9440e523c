/*
 * Extension method that resolves an address's coordinates through GeoService and attaches them to
 * the address as AddressGeoData. When the address already has an id, it reuses the stored record
 * for that id; otherwise it builds a new one, and it persists the add or update only when Save is
 * true. When resolution returns no value, it sets Location to null.
 */
using BriveVex;
using Web.Utility; 

namespace BRASALIX.Models
{
    public static class GeoCoder
    {
        public static void GeoCode(this Address addr, bool Save = false)
        {
            var geoLocation = GeoService.ResolveAddress(addr.FullAddressMinusStreet2, true);
            if (geoLocation.HasValue)
            {
                AddressGeoData geoData = null;
                // An address with id 0 skips the lookup, so it always gets a new record.
                if (addr.id != 0)
                {
                    geoData = Uow.Instance.RepoOf<AddressGeoData>().GetById(addr.id);
                }
                if (geoData == null)
                {
                    // With Save false, the new record is attached to the address but not added to
                    // the repository.
                    geoData = new AddressGeoData() { AddressId = addr.id, Lat = geoLocation.Value.Lat , Lng = geoLocation.Value.Lng };
                    if (Save)
                        Uow.Instance.RepoOf<AddressGeoData>().Add(geoData, true);
                }
                else
                {
                    geoData.Lat = geoLocation.Value.Lat;
                    geoData.Lng = geoLocation.Value.Lng;
                    if (Save)
                        Uow.Instance.RepoOf<AddressGeoData>().Update(geoData, true);
                }
                addr.Location = geoData;
            }
            else
            {
                addr.Location = null;
            }
        }
    }
}
