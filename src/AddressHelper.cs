/*
 * Performs the same two-way state conversion as AddressData, with one extra pair, "ITL" and "9",
 * and a SetState helper that fills State from a code. The StateCode setter and GetState are
 * inverses for the nine listed pairs; anything else maps to an empty string.
 */
namespace despatcherLocationPatch
{
    public class AddressHelper
    {
        private string _stateCode;
        public string Suburb { get; set; }
        public string Postcode { get; set; }
        public string State { get; set; }

        public int Status { get; set; }

        /// <summary>
        /// Stores the converted code: assigning "ITL" makes the getter return "9", and an unlisted
        /// value such as "Qld" (case differs) leaves it empty.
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
                    case "ITL":
                        _stateCode = "9";
                        break;
                    default:
                        _stateCode = "";
                        break;
                }
            }

        }

        /// <summary>
        /// Maps a one-character code back to its abbreviation, e.g. "9" gives "ITL"; null and
        /// unknown codes give an empty string.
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
                case "9":
                    return "ITL";
                default:
                    return string.Empty;
            }

        }

        /// <summary>
        /// Overwrites State with the abbreviation for the code, so an unknown code clears State to
        /// an empty string rather than keeping its old value.
        /// </summary>
        public void SetState(string stateCode)
        {
            State = GetState(stateCode);
        }
    }
}
