using DualLInkNet.Models;

namespace DualLInkNet.Utils
{
    /// <summary>
    /// Utility class for interpolating between aircraft data states
    /// </summary>
    public static class InterpolationUtils
    {
        // State variables for tracking landing and ground state transitions
        private static bool previousOnGround = false;
        /// <summary>
        /// These two are written on every call but never read within this class.
        /// </summary>
        private static double previousAltitude = 0;
        private static double previousVerticalSpeed = 0;
        
        // State tracking for light states
        private static bool lightStateJustChanged = false;
        /// <summary>
        /// Shared static state: every caller of this class shares one light tracker and one ground
        /// flag, so two remote aircraft smoothed through here would disturb each other.
        /// </summary>
        private static SimAircraftData previousLightStates = new SimAircraftData();
        
        // Constants for landing detection and handling
        private const double LANDING_APPROACH_HEIGHT = 5.0; // Begin landing approach logic at this height AGL
        /// <summary>
        /// Reused as the fixed lerp factor for latitude and longitude when stopped on the ground,
        /// so changing this height also changes horizontal smoothing.
        /// </summary>
        private const double LANDING_TOUCH_HEIGHT = 0.3;    // Height when considered touching down
        /// <summary>
        /// Reused as the ground-speed threshold below which the aircraft counts as stopped.
        /// </summary>
        private const double LANDING_SETTLE_HEIGHT = 0.1;   // Height ground contact is established
        /// <summary>
        /// Added once on the frame where touchdown is detected, so the result sits 0.005 above the
        /// target altitude.
        /// </summary>
        private const double GROUND_OFFSET = 0.005;         // Small offset to keep aircraft slightly above ground to prevent clipping
        
        /// <summary>
        /// Update light state tracking
        /// </summary>
        public static void UpdateLightStates(SimAircraftData current, SimAircraftData target)
        {
            // Detect if any lights are changing state
            bool changingLightState = 
                current.LightBeacon != target.LightBeacon ||
                current.LightLanding != target.LightLanding ||
                current.LightTaxi != target.LightTaxi ||
                current.LightNav != target.LightNav ||
                current.LightStrobe != target.LightStrobe;
            
            // Store current light states
            previousLightStates.LightBeacon = target.LightBeacon;
            // Written but not read within this class. Only lightStateJustChanged affects
            // interpolation.
            previousLightStates.LightLanding = target.LightLanding;
            previousLightStates.LightTaxi = target.LightTaxi;
            previousLightStates.LightNav = target.LightNav;
            previousLightStates.LightStrobe = target.LightStrobe;
            
            // Remember the change for the next interpolation step
            lightStateJustChanged = changingLightState;
        }
        
        /// <summary>
        /// Interpolate between two AircraftData states with adaptive interpolation parameters
        /// </summary>
        public static SimAircraftData InterpolateAircraftData(
            SimAircraftData current,
            SimAircraftData target,
            double stepSize,
            bool onGround)
        {
            // Fields that are not assigned below keep their default values in the result.
            SimAircraftData result = new SimAircraftData();
            
            // Scale the interpolation step once after a light state change
            double lightBoost = 1.0;
            // The flag is consumed on the next call only. With stepSize 0.2 the affected channels
            // move 0.2 × 0.05 = 0.01 of the gap for that one frame.
            if (lightStateJustChanged)
            {
                // Only channels that use the plain stepSize × lightBoost path are slowed. The
                // landing and ground branches ignore it.
                lightBoost = 0.05;
                lightStateJustChanged = false;
            }
            
            // Determine the current flight state
            bool justLanded = previousOnGround != onGround && onGround;
            
            // Detect landing approach based on altitude and descent rate
            bool landingApproach = false;
            // All three checks compare raw target.Altitude against heights, so Altitude is
            // expected to be height above ground in the units of these constants.
            bool touchingDown = false;
            // Settled implies touchingDown, which on a steep enough descent implies
            // landingApproach, so branch order below decides which one wins.
            bool settled = false;
            
            // Only do special landing logic while airborne
            if (!previousOnGround && !onGround)
            {
                // Check if close to ground and descending rapidly
                landingApproach = target.Altitude < LANDING_APPROACH_HEIGHT && 
                                  target.VerticalSpeed < -0.5 &&
                                  Math.Abs(target.Bank) < 10.0;
                                  
                // Detection for touching down
                touchingDown = target.Altitude < LANDING_TOUCH_HEIGHT && 
                               target.VerticalSpeed < -0.2;
                               
                // Detection for settling on ground
                settled = target.Altitude < LANDING_SETTLE_HEIGHT && 
                          target.VerticalSpeed < -0.1;
            }
            
            // Different interpolation for landing vs normal flight
            if (onGround && Math.Abs(target.GroundSpeed) < LANDING_SETTLE_HEIGHT)
            {
                // When on ground and moving very slowly, reduce horizontal movement jitter
                result.Latitude = LerpVal(current.Latitude, target.Latitude, LANDING_TOUCH_HEIGHT);
                // A fixed factor of 0.3 is used here regardless of stepSize, for example 0.3 of a
                // 10 m gap is 3 m per frame. Longitude is shifted to 0..360 and back, so LerpAngle
                // crosses the antimeridian the short way.
                result.Longitude = LerpAngle(current.Longitude + 180, target.Longitude + 180, LANDING_TOUCH_HEIGHT) - 180;
            }
            else
            {
                // The factor is not clamped, so a stepSize above 1 overshoots the target.
                result.Latitude = LerpVal(current.Latitude, target.Latitude, stepSize * lightBoost);
                result.Longitude = LerpAngle(current.Longitude + 180, target.Longitude + 180, stepSize * lightBoost) - 180;
            }
            
            // Special altitude handling for landing scenarios
            if (justLanded && onGround)
            {
                // Snap to ground when touchdown is detected, but add small offset to avoid clipping
                result.Altitude = target.Altitude + GROUND_OFFSET;
            }
            else if (settled)
            {
                // Extremely precise handling when close to ground - smoother settling
                double extremeStep = Math.Min(0.95, stepSize * 4); // Moderate speed for stability
                // Capped at 0.95 so that even a large stepSize never lands exactly on target. With
                // stepSize 0.1 this gives 0.4.
                result.Altitude = LerpVal(current.Altitude, target.Altitude, extremeStep);
            }
            else if (touchingDown)
            {
                // Strong interpolation when about to touch down
                double strongStep = Math.Min(0.9, stepSize * 3);
                // With stepSize 0.2 this gives min(0.9, 0.6), which is 0.6.
                result.Altitude = LerpVal(current.Altitude, target.Altitude, strongStep);
            }
            else if (landingApproach)
            {
                // Dynamic interpolation based on proximity to ground
                double heightRatio = target.Altitude / LANDING_APPROACH_HEIGHT;
                // Grows toward 1.5 × stepSize near the ground. At 2.5 height the ratio is 0.5,
                // giving 1.25 × stepSize.
                double dynamicStep = stepSize * (1.0 + (1.0 - heightRatio) * 0.5);
                result.Altitude = LerpVal(current.Altitude, target.Altitude, dynamicStep);
            }
            else if (onGround)
            {
                // Smoother ground handling to reduce bouncing
                double groundStepSize = Math.Max(0.05, stepSize * 0.7);
                // Never below 0.05, so ground altitude still converges when stepSize is tiny.
                result.Altitude = LerpVal(current.Altitude, target.Altitude, groundStepSize);
            }
            else
            {
                result.Altitude = LerpVal(current.Altitude, target.Altitude, stepSize * lightBoost);
            }
            
            // Smooth rotation interpolation during landing to reduce visual jitter
            if (settled)
            {
                // Very careful rotation handling when settling on ground
                result.Pitch = LerpVal(current.Pitch, target.Pitch, stepSize * 1.5); // Moderate for stability
                // Settled is checked before touchingDown because every settled state also
                // satisfies touchingDown.
                result.Bank = LerpVal(current.Bank, target.Bank, stepSize * 0.6);
            }
            else if (touchingDown)
            {
                // Slightly smoother rotation during touchdown
                result.Pitch = LerpVal(current.Pitch, target.Pitch, stepSize * 1.2);
                result.Bank = LerpVal(current.Bank, target.Bank, stepSize * 0.7);
            }
            else if (onGround && target.GroundSpeed > 0.5)
            {
                // Smoother rotation on ground while taxiing
                result.Pitch = LerpVal(current.Pitch, target.Pitch, stepSize * 0.7);
                result.Bank = LerpVal(current.Bank, target.Bank, stepSize * 0.7);
            }
            else
            {
                result.Pitch = LerpVal(current.Pitch, target.Pitch, stepSize * lightBoost);
                result.Bank = LerpVal(current.Bank, target.Bank, stepSize * lightBoost);
            }
            
            // Heading always takes the shortest way round, whatever the flight phase.
            result.Heading = LerpAngle(current.Heading, target.Heading, stepSize * lightBoost);
            
            // Smooth movement speeds with special handling for landing
            result.GroundSpeed = LerpVal(current.GroundSpeed, target.GroundSpeed, stepSize);
            
            // Extra-tight vertical speed adjustments during landing approach
            if (settled)
            {
                // More gradual vertical speed when settling to prevent "dropping"
                double settlingFactor = 1.0 - (target.Altitude / LANDING_SETTLE_HEIGHT);
                // Altitude is below 0.1 here, so the factor lies between 0 and 1. At 0.05 the
                // factor is 0.5, which is an even blend. At altitude 0 the target value is taken
                // fully.
                result.VerticalSpeed = (current.VerticalSpeed * (1.0 - settlingFactor)) + 
                                       (target.VerticalSpeed * settlingFactor);
            }
            else
            {
                result.VerticalSpeed = LerpVal(current.VerticalSpeed, target.VerticalSpeed, stepSize);
            }
            
            result.AirspeedTrue = LerpVal(current.AirspeedTrue, target.AirspeedTrue, stepSize);
            result.AirspeedIndicated = LerpVal(current.AirspeedIndicated, target.AirspeedIndicated, stepSize);
            
            // Special interpolation for velocity vectors during landing
            if (settled)
            {
                // Much smoother handling of velocity vectors around ground contact
                result.VelocityBodyX = LerpVal(current.VelocityBodyX, target.VelocityBodyX, stepSize * 1.1);
                result.VelocityBodyY = LerpVal(current.VelocityBodyY, target.VelocityBodyY, stepSize * 1.1);
                // Z gets a larger factor than X and Y in both landing branches.
                result.VelocityBodyZ = LerpVal(current.VelocityBodyZ, target.VelocityBodyZ, stepSize * 1.3);
            }
            else if (touchingDown)
            {
                // Stronger control during touchdown
                result.VelocityBodyX = LerpVal(current.VelocityBodyX, target.VelocityBodyX, stepSize);
                result.VelocityBodyY = LerpVal(current.VelocityBodyY, target.VelocityBodyY, stepSize);
                result.VelocityBodyZ = LerpVal(current.VelocityBodyZ, target.VelocityBodyZ, stepSize * 1.2);
            }
            else if (onGround && target.GroundSpeed > 0.5)
            {
                // Smoother handling on ground for taxiing
                double groundFactor = stepSize * 0.6;
                result.VelocityBodyX = LerpVal(current.VelocityBodyX, target.VelocityBodyX, groundFactor);
                result.VelocityBodyY = LerpVal(current.VelocityBodyY, target.VelocityBodyY, groundFactor);
                result.VelocityBodyZ = LerpVal(current.VelocityBodyZ, target.VelocityBodyZ, groundFactor);
            }
            else
            {
                result.VelocityBodyX = LerpVal(current.VelocityBodyX, target.VelocityBodyX, stepSize * lightBoost);
                result.VelocityBodyY = LerpVal(current.VelocityBodyY, target.VelocityBodyY, stepSize * lightBoost);
                result.VelocityBodyZ = LerpVal(current.VelocityBodyZ, target.VelocityBodyZ, stepSize * lightBoost);
            }
            
            // Smoother ground state transition to prevent jarring "touchdown" effect
            // Only change on ground state when appropriate to avoid jerky behavior
            if ((settled || touchingDown) && !onGround)
            {
                // Defer actual ground state change until we're stable
                result.OnGround = 0;
            }
            else
            {
                // Airborne is held in the result while settling or touching down unless the caller
                // already reports ground contact.
                result.OnGround = target.OnGround;
            }
            
            // Direct assignment for exact control states
            result.Throttle = target.Throttle;
            // Controls are copied, not smoothed, so inputs apply at once even mid-landing.
            result.Aileron = target.Aileron;
            result.Elevator = target.Elevator;
            result.Rudder = target.Rudder;
            result.BrakeLeft = target.BrakeLeft;
            result.BrakeRight = target.BrakeRight;
            result.ParkingBrake = target.ParkingBrake;
            result.Mixture = target.Mixture;
            result.Flaps = target.Flaps;
            result.Gear = target.Gear;
            result.ElevatorTrimPosition = target.ElevatorTrimPosition;
            
            // Direct assignment for light states - no interpolation or delay
            result.LightBeacon = target.LightBeacon;
            result.LightLanding = target.LightLanding;
            result.LightTaxi = target.LightTaxi;
            result.LightNav = target.LightNav;
            result.LightStrobe = target.LightStrobe;
            
            // Update state tracking for next frame
            previousOnGround = onGround;
            // Must run after all the branches above, because justLanded compares against the value
            // from the previous call.
            previousAltitude = target.Altitude;
            previousVerticalSpeed = target.VerticalSpeed;
            
            return result;
        }
        
        /// <summary>
        /// Basic linear interpolation between two values
        /// </summary>
        public static double LerpVal(double a, double b, double t)
        {
            // t is not clamped. A t outside 0..1 extrapolates.
            return a + (b - a) * t;
        }

        /// <summary>
        /// Angle interpolation that handles the 0-360 boundary properly
        /// </summary>
        public static double LerpAngle(double a, double b, double t)
        {
            // Normalize angles to -180 to 180 range
            double delta = b - a;
            // Shortest signed difference. From 350 to 10 the delta is 20, not -340.
            if (delta > 180) delta -= 360;
            else if (delta < -180) delta += 360;

            // Interpolate and normalize result to 0-360
            double result = a + delta * t;
            // Wraps negatives as well. For example -5 becomes 355.
            return ((result % 360) + 360) % 360;
        }
    }
} 
