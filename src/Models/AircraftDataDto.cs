/*
 * Carries the aircraft state over the hub as a class with settable properties, one double per
 * SimAircraftData field under the same name. DataTests checks the round trip by looking up each
 * property by its field's name, so a property renamed or dropped on one side only breaks that
 * check. Values registered as bool, such as OnGround or Gear, stay doubles here, holding the 0 or
 * 1 the FLOAT64 definition returns.
 */
namespace DualLInkNet.Models
{
    /// <summary>
    /// SimAircraftData as it travels through the hub, field for field (see DataConversionUtils).
    /// </summary>
    public class AircraftDataDto
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        public double Pitch { get; set; }
        public double Bank { get; set; }
        public double Heading { get; set; }
        public double Throttle { get; set; }
        public double Aileron { get; set; }
        public double Elevator { get; set; }
        public double Rudder { get; set; }
        public double BrakeLeft { get; set; }
        public double BrakeRight { get; set; }
        public double ParkingBrake { get; set; }
        public double Mixture { get; set; }
        public double Flaps { get; set; }
        public double Gear { get; set; }
        public double GroundSpeed { get; set; }
        public double VerticalSpeed { get; set; }
        public double AirspeedTrue { get; set; }
        public double AirspeedIndicated { get; set; }
        public double OnGround { get; set; }
        public double VelocityBodyX { get; set; }
        public double VelocityBodyY { get; set; }
        public double VelocityBodyZ { get; set; }
        public double ElevatorTrimPosition { get; set; }
        public double LightBeacon { get; set; }
        public double LightLanding { get; set; }
        public double LightTaxi { get; set; }
        public double LightNav { get; set; }
        public double LightStrobe { get; set; }
    }
}
