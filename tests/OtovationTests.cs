/*
 * Tests the CSV format, where a fixed 20-column header is followed by one row per measured tone.
 * Rows for the same ear and transducer are expected to form one audiogram. Rows at the same
 * frequency form one point, and a masked row fills that point's masked threshold. Subject,
 * clinician and date come from row columns.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using DORRAVEL.Models.Audiology;
using Xunit;

namespace Audiograms.Tests
{
    public class OtovationTests
    {
        private const string Header =
            "Tester,License,Subject Id,First Name,Last Name,C5,C6,Freq (Hz),C8,Ear,Test Type,Masking,Masking Level,Date,Time,Level (dB),Result Status,C17,C18,C19";

        /// <summary>
        /// Builds a row that matches the header column for column: tester, license, subject id,
        /// first and last name, frequency in the eighth column, then ear, type, masking flag,
        /// masking level, date, time, level and status. The unnamed columns stay empty.
        /// </summary>
        private static string Row(string ear, string type, string masking, string maskingLevel, int frequency, int level, string status)
        {
            return "Pat Tester,5678,42,John,Roe,,," + frequency + ",," + ear + "," + type + "," + masking + "," + maskingLevel
                + ",3/07/2020,9:05," + level + "," + status + ",,,";
        }

        [Fact]
        public async Task ReadsRowsAndFirstRowMetadata()
        {
            var dataset = await Extract.FromFile("session.csv", string.Join("\n",
                Header,
                Row("Left", "Air", "False", "", 1000, 25, "Determined"),
                Row("Left", "Air", "True", "50", 1000, 40, "NotDetermined"),
                Row("Right", "Bone", "False", "", 2000, 10, "Determined")));

            var audiograms = dataset.Audiograms.ToList();
            Assert.Equal(2, audiograms.Count);
            Assert.Equal(Ear.Left, audiograms[0].Ear);
            Assert.Equal(Transducer.AirConduction, audiograms[0].Transducer);
            var point = Assert.Single(audiograms[0].Points);
            Assert.Equal(1000, point.Frequency);
            Assert.Equal(25, point.Threshold.Level);
            Assert.False(point.Threshold.IsNoResponse);
            Assert.Equal(40, point.MaskedThreshold.Level);
            Assert.Equal(50, point.MaskedThreshold.MaskingLevel);
            // A NotDetermined status is expected to read as no response.
            Assert.True(point.MaskedThreshold.IsNoResponse);
            Assert.Equal(Ear.Right, audiograms[1].Ear);
            Assert.Equal(Transducer.BoneConduction, audiograms[1].Transducer);
            Assert.Empty(dataset.ABTestRecords);

            var metadata = dataset.Metadata;
            Assert.Equal("John", metadata.SubjectName.Value.FirstName);
            Assert.Equal("Roe", metadata.SubjectName.Value.LastName);
            Assert.Equal(42, metadata.SubjectId);
            // The tester column is kept whole as a single name, and the license number becomes the
            // clinician id.
            Assert.Equal("Pat Tester", metadata.ClinicianName.Value.FirstName);
            Assert.Equal(5678, metadata.ClinicianId);
            // The row's date is expected to be read with the day first.
            Assert.Equal(new DateTime(2020, 7, 3, 9, 5, 0), metadata.CreatedDate);
        }

        [Theory]
        [InlineData("Ear,", "Side,")]
        [InlineData("C19", "C19,C20")]
        public async Task WrongHeaderIsRefused(string part, string replacement)
        {
            var content = Header.Replace(part, replacement) + "\n" + Row("Left", "Air", "False", "", 1000, 25, "Determined");

            await Assert.ThrowsAsync<InvalidDataException>(() => Extract.FromFile("session.csv", content));
        }

        [Fact]
        public async Task EmptyBodyAndUnreadableRowsAreRefused()
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => Extract.FromFile("session.csv", Header));
            // A masked row with an empty masking level is refused rather than read.
            await Assert.ThrowsAsync<InvalidDataException>(() => Extract.FromFile("session.csv",
                Header + "\n" + Row("Left", "Air", "True", "", 1000, 25, "Determined")));
        }
    }
}
