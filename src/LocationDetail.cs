/*
 * Holds one parsed record of the embedded location file, with every field as a trimmed string.
 * LocationExtension.GetLocations sets only twenty of the properties, the columns it slices out,
 * and leaves the others null. DataAccess.InsertLocations fills ten parameters from a record,
 * joining the seven alternate state codes into one value.
 */
namespace despatcherLocationPatch
{
    public class LocationDetail
    {
        /// <summary>
        /// Four characters from the start of the line, trimmed.
        /// </summary>
        public string Postcode { get; set; }
        /// <summary>
        /// Up to 30 characters, trimmed; GetLocations appends the state in parentheses when the
        /// same name occurs more than once.
        /// </summary>
        public string Location { get; set; }
        public string Group { get; set; }
        /// <summary>
        /// A single character as read from the file, which AddressData.GetState maps to an
        /// abbreviation; InsertLocations stores this code, not the abbreviation.
        /// </summary>
        public string StateCode { get; set; }
        public string ServicingCity { get; set; }
        public string DirectZone { get; set; }
        public string OnforwardingZone { get; set; }
        public string AirCity { get; set; }
        public string AlternateCity { get; set; }
        public string AlternateOnforwardingZone { get; set; }
        /// <summary>
        /// Each of the seven AlternateState properties holds one character or an empty string, and
        /// InsertLocations stores them concatenated in one column.
        /// </summary>
        public string AlternateState1 { get; set; }
        public string AlternateState2 { get; set; }
        public string AlternateState3 { get; set; }
        public string AlternateState4 { get; set; }
        public string AlternateState5 { get; set; }
        public string AlternateState6 { get; set; }
        public string AlternateState7 { get; set; }
        public string WilmotSCZone { get; set; }
        public string WilmotCCZone { get; set; }
        /// <summary>
        /// Read from offset 68, after six file columns that no property takes.
        /// </summary>
        public string NearestDepot { get; set; }
        public string AgentCode { get; set; }
        public string DeliveryRunNumber { get; set; }
        public string AgentArea { get; set; }
        public string LocalZone { get; set; }
        public string RunNumber { get; set; }
        public string DaysForwarding { get; set; }
        public string NiteRoadZone { get; set; }
        public string DaysForwardingAir { get; set; }
        public string DeliveredMon { get; set; }
        public string DeliveredTue { get; set; }
        public string DeliveredWed { get; set; }
        public string DeliveredThu { get; set; }
        public string DeliveredFri { get; set; }
        public string DeliveredSat { get; set; }
        public string DeliveredSun { get; set; }
        public string PickedUpMon { get; set; }
        public string PickedUpTue { get; set; }
        public string PickedUpWed { get; set; }
        public string PickedUpThu { get; set; }
        public string PickedUpFri { get; set; }
        public string PickedUpSat { get; set; }
        public string PickedUpSun { get; set; }
        public string NoForwardDaysForDepot { get; set; }
        public string AirRunNumber { get; set; }
        public string BulkRunNumber { get; set; }
        public string OverrideRevenueDepot { get; set; }
        public string CountryCode { get; set; }
        public string PickupZone { get; set; }
        public string RoadBookinCutOffTime { get; set; }
        public string AirBookinCutOffTime { get; set; }
        public string RoadPickupCutOffTime { get; set; }
        public string AirPickupCutOffTime { get; set; }
        public string RoadTimeZone { get; set; }
        public string AirTimeZone { get; set; }
        public string SecAgentCode { get; set; }
        public string SecAgentArea { get; set; }
        public string SecAgentTypeFlag { get; set; }
        public string PrintAirByRoadFlag { get; set; }
        public string PrimaryPortAir { get; set; }
        /// <summary>
        /// Read from offsets 144 to 146, the furthest the parser reaches, so each line must be at
        /// least 147 characters long or the parse fails.
        /// </summary>
        public string SecondaryPortAir { get; set; }
        public string StarTrackLegacyFlag { get; set; }
        public string DeliverByTimeAir { get; set; }
        public string DeliverByTimeRoad { get; set; }
        public string AusPostDeliveryFlag { get; set; }
        public string AusPostLodgementFlag { get; set; }
        public string AAEPricingZone { get; set; }
        public string AusPostCategory { get; set; }
        public string AusPostComments { get; set; }
        public string Filler { get; set; }

    }
}
