/*
 * Converts between state abbreviations and one-character state codes. Setting StateCode to an
 * abbreviation stores its code, and GetState maps a code back to an abbreviation.
 * LocationExtension uses GetState to label duplicate location names. Unknown input gives an empty
 * string in both directions.
 */
namespace despatcherLocationPatch
{
    public class AddressData
    {


        /// <summary>
        /// Backing field for StateCode; it holds the converted code, never the abbreviation that
        /// was assigned.
        /// </summary>
        private string _stateCode;
        public string Location { get; set; }
        public string Postcode { get; set; }
        public string State { get; set; }

        public int Status { get; set; }

        /// <summary>
        /// The getter returns the code, not what was set: assigning "VIC" and then reading gives
        /// "3", while assigning "3" gives "" because only abbreviations match.
        /// </summary>
        public string StateCode
        {
            get
            {
                return _stateCode;
            }
            set
            {
                switch (value)
                {
                    case "NT":
                        _stateCode = "0";
                        break;
                    case "ACT":
                        _stateCode = "A";
                        break;
                    case "NSW":
                        _stateCode = "2";
                        break;
                    case "VIC":
                        _stateCode = "3";
                        break;
                    case "QLD":
                        _stateCode = "4";
                        break;
                    case "SA":
                        _stateCode = "5";
                        break;
                    case "WA":
                        _stateCode = "6";
                        break;
                    case "TAS":
                        _stateCode = "7";
                        break;
                    default:
                        _stateCode = "";
                        break;
                }
            }

        }

        /// <summary>
        /// Inverse of the StateCode setter, e.g. "A" gives "ACT"; matching is exact and
        /// case-sensitive, so "a" or null falls to the default and gives an empty string.
        /// </summary>
        public string GetState(string stateCode)
        {
            switch (stateCode)
            {
                case "0":
                    return "NT";
                case "A":
                    return "ACT";
                case "2":
                    return "NSW";
                case "3":
                    return "VIC";
                case "4":
                    return "QLD";
                case "5":
                    return "SA";
                case "6":
                    return "WA";
                case "7":
                    return "TAS";
                default:
                    return string.Empty;
            }
        }

    }
}
