/*
 * Checks the smoothing used to move a displayed aircraft toward incoming target states, first
 * through the static InterpolationUtils helpers and then through an InterpolationEngine instance.
 * InterpolationUtils keeps shared state between calls (ground mode, pending light change), so each
 * static test resets it first with Airborne. Engine tests build a fresh engine per case and feed
 * it targets with Step. Expected values come from blend fractions worked out in the comments.
 */
using DualLInkNet.Core;
using DualLInkNet.Models;
using DualLInkNet.Utils;
using Xunit;

namespace DualLInkNet.Tests
{
    public class SmoothingTests
    {
        /// <summary>
        /// Leaves InterpolationUtils' shared state airborne, with no light change pending.
        /// </summary>
        private static void Airborne()
        {
            // Passing two identical default states records no light change, so the next
            // interpolation is not slowed by one.
            InterpolationUtils.UpdateLightStates(default, default);
            // The false flag puts the shared state back in airborne mode, even after a test that
            // ended on the ground.
            InterpolationUtils.InterpolateAircraftData(default, default, 0.1, false);
        }

        [Fact]
        public void SettlingHoldsAirborneAndTouchdownSnapsAboveTheGround()
        {
            Airborne();
            var target = new SimAircraftData { Altitude = 0.05, VerticalSpeed = -0.5, OnGround = 1 };

            // Still flagged airborne while the target says OnGround, so the result keeps OnGround
            // at 0 and blends instead of landing.
            var settling = InterpolationUtils.InterpolateAircraftData(new SimAircraftData { Altitude = 1, VerticalSpeed = -1 }, target, 0.1, false);
            var landed = InterpolationUtils.InterpolateAircraftData(settling, target, 0.1, true);

            // With 0.1 passed in, altitude moves 0.4 of the gap and vertical speed half of it: -1
            // + (-0.5 + 1) × 0.5 = -0.75.
            Assert.Equal(1 + (0.05 - 1) * 0.4, settling.Altitude, 10);
            Assert.Equal(-0.75, settling.VerticalSpeed, 10);
            Assert.Equal(0, settling.OnGround);
            // Touchdown does not blend: the altitude lands at 0.055, just above the target's 0.05.
            Assert.Equal(0.055, landed.Altitude, 10);
            Assert.Equal(1, landed.OnGround);
        }

        [Fact]
        public void GroundTaxiIsSmootherAndAStoppedAircraftUsesTheFixedStep()
        {
            Airborne();
            // Switches the shared state to ground mode first, so the following calls are measured
            // as taxiing.
            InterpolationUtils.InterpolateAircraftData(default, new SimAircraftData { OnGround = 1 }, 0.2, true);
            var taxiing = new SimAircraftData { OnGround = 1, GroundSpeed = 10, Latitude = 1, Altitude = 100, Pitch = 10, VelocityBodyZ = 10 };

            var taxi = InterpolationUtils.InterpolateAircraftData(default, taxiing, 0.2, true);
            taxiing.GroundSpeed = 0;
            var stopped = InterpolationUtils.InterpolateAircraftData(default, taxiing, 0.2, true);

            // On the ground with 0.2 passed in, latitude moves 0.2 of the gap, altitude and pitch
            // 0.14 and body velocity 0.12.
            Assert.Equal(0.2, taxi.Latitude, 10);
            Assert.Equal(14, taxi.Altitude, 10);
            Assert.Equal(1.4, taxi.Pitch, 10);
            Assert.Equal(1.2, taxi.VelocityBodyZ, 10);
            // At zero ground speed the passed 0.2 is ignored and latitude moves a fixed 0.3 of the
            // gap.
            Assert.Equal(0.3, stopped.Latitude, 10);
        }

        [Fact]
        public void ALightChangeSlowsOnlyTheNextStep()
        {
            Airborne();
            var target = new SimAircraftData { Latitude = 10, LightBeacon = 1 };
            InterpolationUtils.UpdateLightStates(default, target);

            var slowed = InterpolationUtils.InterpolateAircraftData(default, target, 0.2, false);
            var next = InterpolationUtils.InterpolateAircraftData(default, target, 0.2, false);

            // The pending light change cuts the step from 10 × 0.2 = 2 to 0.1, yet the beacon
            // value is taken from the target at once; the next call is back to 2.
            Assert.Equal(0.1, slowed.Latitude, 10);
            Assert.Equal(1, slowed.LightBeacon);
            Assert.Equal(2, next.Latitude, 10);
        }

        [Fact]
        public void HeadingAndLongitudeTakeTheShortWayRound()
        {
            Airborne();
            var turned = InterpolationUtils.InterpolateAircraftData(new SimAircraftData { Heading = 350 }, new SimAircraftData { Heading = 10 }, 0.5, false);
            var crossed = InterpolationUtils.InterpolateAircraftData(new SimAircraftData { Longitude = 179 }, new SimAircraftData { Longitude = -179 }, 0.25, false);
            var engine = Step(new InterpolationEngine(), new SimAircraftData { Latitude = 10, Longitude = 179.9 }, new SimAircraftData { Latitude = 10, Longitude = -179.9 });

            // 350 to 10 is a 20 degree turn through north, so half of it lands on 0, not 180.
            Assert.Equal(0, turned.Heading, 10);
            Assert.Equal(355, InterpolationUtils.LerpAngle(0, 350, 0.5), 10);
            // 179 to -179 is a 2 degree hop across the date line; a quarter of it gives 179.5.
            Assert.Equal(179.5, crossed.Longitude, 10);
            // The engine crosses the same line with 0.05 of the 0.2 degree gap: 179.9 + 0.01.
            Assert.Equal(179.91, engine.Longitude, 10);
        }

        /// <summary>
        /// Queues every target in order, then takes one step, so the last target is the one stepped
        /// toward.
        /// </summary>
        private static SimAircraftData Step(InterpolationEngine engine, params SimAircraftData[] targets)
        {
            foreach (var target in targets) engine.SetTargetState(target);
            return engine.PerformInterpolationStep();
        }

        [Fact]
        public void EngineSnapsToTheFirstTargetThenStepsTowardTheNext()
        {
            var engine = new InterpolationEngine();

            var first = Step(engine, new SimAircraftData { Latitude = 10, Longitude = 10, LightBeacon = 1 });
            var next = Step(engine, new SimAircraftData { Latitude = 20, Longitude = 10 });

            // The first target is copied as is; the second is approached by 0.05 of the 10 degree
            // gap.
            Assert.Equal(10, first.Latitude);
            Assert.Equal(1, first.LightBeacon);
            Assert.Equal(10.5, next.Latitude, 10);
            Assert.Equal(0, next.LightBeacon);
        }

        [Fact]
        public void EngineClampsTheStrengthAndPassesTargetsThroughWhenSmoothingIsOff()
        {
            var from = new SimAircraftData { Latitude = 10, Longitude = 10 };
            var to = new SimAircraftData { Latitude = 20, Longitude = 10 };
            var strong = new InterpolationEngine();
            var weak = new InterpolationEngine();
            var off = new InterpolationEngine();
            strong.ConfigureSmoothing(true, 5);
            weak.ConfigureSmoothing(true, 0);
            off.ConfigureSmoothing(false, 0.5);

            // A strength of 5 is held to a 0.1 step and 0 is raised to 0.01; with smoothing off
            // the target is returned unchanged.
            Assert.Equal(11, Step(strong, from, to).Latitude, 10);
            Assert.Equal(10.1, Step(weak, from, to).Latitude, 10);
            Assert.Equal(20, Step(off, from, to).Latitude);
        }

        [Fact]
        public void EngineStepsOnTheGroundAreLargerAndFixedWhenStopped()
        {
            var from = new SimAircraftData { Latitude = 10, Longitude = 10, Altitude = 100, OnGround = 1, GroundSpeed = 5 };
            var to = new SimAircraftData { Latitude = 20, Longitude = 10, Altitude = 200, OnGround = 1, GroundSpeed = 5 };

            var rolling = Step(new InterpolationEngine(), from, to);
            to.GroundSpeed = 0;
            var stopped = Step(new InterpolationEngine(), from, to);

            // On the ground a rolling aircraft moves latitude 0.1 and altitude 0.2 of the gap;
            // stopped, these grow to 0.3 and 0.6.
            Assert.Equal(11, rolling.Latitude, 10);
            Assert.Equal(120, rolling.Altitude, 10);
            Assert.Equal(13, stopped.Latitude, 10);
            Assert.Equal(160, stopped.Altitude, 10);
        }
    }
}
