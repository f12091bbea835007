/*
 * Holds the user aircraft's state as the unmanaged block SimConnect fills for the AircraftData
 * definition. Sequential layout with Pack = 1 puts the thirty doubles back to back in declaration
 * order, so the nth field receives the nth entry of AircraftVariables. Inserting or reordering a
 * field here without the same change there puts values under the wrong names.
 */
using System.Runtime.InteropServices;

namespace DualLInkNet.Models
{
    /// <summary>
    /// The user aircraft's state as SimConnect marshals it: every field is a FLOAT64, in the order
    /// that AircraftDataDefinition registers the simulation variables.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct SimAircraftData
    {
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public double Pitch;
        public double Bank;
        public double Heading;
        public double Throttle;
        public double Aileron;
        public double Elevator;
        public double Rudder;
        public double BrakeLeft;
        public double BrakeRight;
        public double ParkingBrake;
        public double Mixture;
        public double Flaps;
        public double Gear;
        public double GroundSpeed;
        public double VerticalSpeed;
        public double AirspeedTrue;
        public double AirspeedIndicated;
        public double OnGround;
        public double VelocityBodyX;
        public double VelocityBodyY;
        public double VelocityBodyZ;
        public double ElevatorTrimPosition;
        /// <summary>
        /// These last five are also what SimConnectService copies into LightStruct and compares for
        /// light changes.
        /// </summary>
        public double LightBeacon;
        public double LightLanding;
        public double LightTaxi;
        public double LightNav;
        public double LightStrobe;
    }
}
