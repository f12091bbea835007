namespace DualLInkNet.Models
{
    /// <summary>
    /// Settings of one aircraft type, kept by AircraftProfileService.
    /// </summary>
    public class AircraftProfile
    {
        public string Name { get; set; } = "";
        public string SimConnectName { get; set; } = "";
        public string Description { get; set; } = "";
        public double DefaultSmoothingStrength { get; set; }
        public bool RequiresSpecialHandling { get; set; }
    }
}
