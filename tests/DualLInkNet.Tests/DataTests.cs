/*
 * Checks the conversion between SimAircraftData and AircraftDataDto in both directions, and how
 * AircraftProfileService finds profiles. Names match case-insensitively, and an unknown or empty
 * name returns the Default profile.
 */
using DualLInkNet.Models;
using DualLInkNet.Services;
using DualLInkNet.Utils;
using Xunit;

namespace DualLInkNet.Tests
{
    public class DataTests
    {
        [Fact]
        public void EveryFieldSurvivesTheTripThroughTheHubFormUnderItsOwnName()
        {
            // Fields are set on a boxed copy, because FieldInfo.SetValue on an unboxed struct
            // would change only a temporary copy.
            object boxed = new SimAircraftData();
            var fields = typeof(SimAircraftData).GetFields();
            // Values 1.25, 2.25 and so on are distinct, so two swapped fields fail the check.
            for (int i = 0; i < fields.Length; i++) fields[i].SetValue(boxed, i + 1.25);
            var data = (SimAircraftData)boxed;

            var dto = DataConversionUtils.ToDto(data);

            Assert.All(fields, f => Assert.Equal(f.GetValue(data), typeof(AircraftDataDto).GetProperty(f.Name)!.GetValue(dto)));
            Assert.Equal(data, DataConversionUtils.ToSimAircraftData(dto));
        }

        [Fact]
        public void ProfilesAreFoundWhateverTheCaseAndFallBackToDefault()
        {
            var service = new AircraftProfileService();
            var cessna = new AircraftProfile { Name = "C172", DefaultSmoothingStrength = 0.8 };

            service.RegisterProfile("C172", cessna);

            // Registered as "C172" and found as "c172".
            Assert.Same(cessna, service.GetProfile("c172"));
            Assert.Equal("Default", service.GetProfile("A320").Name);
            Assert.Equal("Default", service.GetProfile("").Name);
            Assert.Throws<ArgumentException>(() => service.RegisterProfile("", cessna));
        }
    }
}
