/*
 * Converts aircraft state between the simulator-side SimAircraftData and the network
 * AircraftDataDto by copying the same set of properties in each direction. No value is scaled,
 * rounded or checked, so a round trip returns the same numbers. A property added to both types
 * must also be added to both methods; otherwise it is silently left at its default after
 * conversion. A null argument throws as soon as its first property is read.
 */
using DualLInkNet.Models;

namespace DualLInkNet.Utils
{
    /// <summary>
    /// Utility class for converting between different aircraft data representations
    /// </summary>
    public static class DataConversionUtils
    {
        /// <summary>
        /// Convert SimAircraftData to DTO for network transmission
        /// </summary>
        public static AircraftDataDto ToDto(SimAircraftData simData)
        {
            // A new DTO is built on each call, so later changes to simData do not affect the
            // returned object's property values.
            return new AircraftDataDto
            {
                Latitude = simData.Latitude,
                Longitude = simData.Longitude,
                Altitude = simData.Altitude,
                Pitch = simData.Pitch,
                Bank = simData.Bank,
                Heading = simData.Heading,
                Throttle = simData.Throttle,
                Aileron = simData.Aileron,
                Elevator = simData.Elevator,
                Rudder = simData.Rudder,
                BrakeLeft = simData.BrakeLeft,
                BrakeRight = simData.BrakeRight,
                ParkingBrake = simData.ParkingBrake,
                Mixture = simData.Mixture,
                Flaps = simData.Flaps,
                Gear = simData.Gear,
                GroundSpeed = simData.GroundSpeed,
                VerticalSpeed = simData.VerticalSpeed,
                AirspeedTrue = simData.AirspeedTrue,
                AirspeedIndicated = simData.AirspeedIndicated,
                OnGround = simData.OnGround,
                VelocityBodyX = simData.VelocityBodyX,
                VelocityBodyY = simData.VelocityBodyY,
                VelocityBodyZ = simData.VelocityBodyZ,
                ElevatorTrimPosition = simData.ElevatorTrimPosition,
                LightBeacon = simData.LightBeacon,
                LightLanding = simData.LightLanding,
                LightTaxi = simData.LightTaxi,
                LightNav = simData.LightNav,
                LightStrobe = simData.LightStrobe
            };
        }

        /// <summary>
        /// Convert DTO back to SimAircraftData
        /// </summary>
        public static SimAircraftData ToSimAircraftData(AircraftDataDto dto)
        {
            // This mirrors ToDto line for line, so keep both property lists in the same order and
            // in sync when editing either one.
            return new SimAircraftData
            {
                Latitude = dto.Latitude,
                Longitude = dto.Longitude,
                Altitude = dto.Altitude,
                Pitch = dto.Pitch,
                Bank = dto.Bank,
                Heading = dto.Heading,
                Throttle = dto.Throttle,
                Aileron = dto.Aileron,
                Elevator = dto.Elevator,
                Rudder = dto.Rudder,
                BrakeLeft = dto.BrakeLeft,
                BrakeRight = dto.BrakeRight,
                ParkingBrake = dto.ParkingBrake,
                Mixture = dto.Mixture,
                Flaps = dto.Flaps,
                Gear = dto.Gear,
                GroundSpeed = dto.GroundSpeed,
                VerticalSpeed = dto.VerticalSpeed,
                AirspeedTrue = dto.AirspeedTrue,
                AirspeedIndicated = dto.AirspeedIndicated,
                OnGround = dto.OnGround,
                VelocityBodyX = dto.VelocityBodyX,
                VelocityBodyY = dto.VelocityBodyY,
                VelocityBodyZ = dto.VelocityBodyZ,
                ElevatorTrimPosition = dto.ElevatorTrimPosition,
                LightBeacon = dto.LightBeacon,
                LightLanding = dto.LightLanding,
                LightTaxi = dto.LightTaxi,
                LightNav = dto.LightNav,
                LightStrobe = dto.LightStrobe
            };
        }
    }
}
