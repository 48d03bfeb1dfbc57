/*
 * Reads the fixed-width location file embedded in this assembly, turns each line into a
 * LocationDetail, and makes repeated location names distinct by adding their state. The whole file
 * is parsed into a list before any name is changed. Any exception along the way, from a missing
 * resource to a short line, makes the method return null instead of a partial list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace despatcherLocationPatch
{
    public class LocationExtension
    {
        public List<LocationDetail> GetLocations()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // GetManifestResourceStream returns null when no resource has this exact name; the
                // StreamReader constructor then throws, and the catch turns that into null.
                using (var stream = assembly.GetManifestResourceStream("despatcherLocationPatch.Locations.TEAM-POSTCODE-MASTER.DAT"))
                using (var reader = new StreamReader(stream))
                {
                    var locations = (from line in reader.Lines()
                        select new LocationDetail
                        {
                            // Each Substring takes a zero-based start and a length, so
                            // Substring(6, 30) reads characters 6 to 35; characters 4 and 5 of
                            // each line are never read.
                            Postcode                = line.Substring(0, 4).Trim(),
                            Location                = line.Substring(6, 30).Trim(),
                            StateCode               = line.Substring(36, 1).Trim(),
                            ServicingCity           = line.Substring(37, 3).Trim(),
                            DirectZone              = line.Substring(40, 3).Trim(),
                            OnforwardingZone        = line.Substring(43, 3).Trim(),
                            AirCity                 = line.Substring(46, 3).Trim(),
                            AlternateCity           = line.Substring(49, 3).Trim(),
                            AlternateOnforwardingZone = line.Substring(52, 3).Trim(),
                            AlternateState1         = line.Substring(55, 1).Trim(),
                            AlternateState2         = line.Substring(56, 1).Trim(),
                            AlternateState3         = line.Substring(57, 1).Trim(),
                            AlternateState4         = line.Substring(58, 1).Trim(),
                            AlternateState5         = line.Substring(59, 1).Trim(),
                            AlternateState6         = line.Substring(60, 1).Trim(),
                            AlternateState7         = line.Substring(61, 1).Trim(),
                            NearestDepot            = line.Substring(68, 3).Trim(),
                            CountryCode             = line.Substring(113, 2).Trim(),
                            PrimaryPortAir          = line.Substring(141, 3).Trim(),
                            SecondaryPortAir        = line.Substring(144, 3).Trim()

                        }).ToList();


                    // Update duplicate location names with state to aviod confusion
                    var dupItemsByLocation = locations.GroupBy(location => location.Location);

                    var addressData = new AddressData();

                    // Every member of a group with two or more entries is renamed, not just the
                    // later ones: two "ELM" rows with codes "3" and "2" become "ELM (VIC)" and
                    // "ELM (NSW)". Grouping compares exact, case-sensitive names. An unknown code
                    // adds " ()", and two rows in the same state stay identical.
                    foreach (var loc in dupItemsByLocation.Where(duplicate => duplicate.Count() > 1).SelectMany(duplicate => duplicate))
                    {
                        loc.Location = loc.Location + " (" + addressData.GetState(loc.StateCode) + ")";
                    }


                    return locations;
                }
            }
            catch (Exception)
            {
                return null;
                
            }

        }
    }
}
