/*
 * Tests the plain-text format. In it, blank lines separate blocks, and each block opens with a
 * heading naming transducer and ear. Comma-separated rows of frequency, level, optional masking
 * level and status follow. A speech-recognition line comes last. The tests check which rows and
 * blocks are kept, what becomes a masked or no-response threshold, and which malformed files are
 * refused.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using DORRAVEL.Models.Audiology;
using Xunit;

namespace Audiograms.Tests
{
    public class MedrxTests
    {
        [Fact]
        public async Task ReadsToneBlocksAndUnaidedWordRecognition()
        {
            // The file name without its extension is expected to become the subject name, kept
            // whole as a single name. A creation date is expected even though the content holds
            // none.
            var dataset = await Extract.FromFile("Jane Doe.txt", string.Join("\n",
                "Audiogram export",
                "",
                "Air conduction, Pure Tone, Left Ear",
                "250, 20",
                "500, 25, 40, R",
                "1000, 60, , NR",
                "",
                "Bone Conduction, Right Ear",
                "500, 15, , R",
                "",
                "WR Unaided Left 88% at 40dB"));

            var audiograms = dataset.Audiograms.ToList();
            Assert.Equal(2, audiograms.Count);
            Assert.Equal(Ear.Left, audiograms[0].Ear);
            Assert.Equal(Transducer.AirConduction, audiograms[0].Transducer);
            var points = audiograms[0].Points.ToList();
            Assert.Equal(new[] { 250, 500, 1000 }, points.Select(p => p.Frequency));
            Assert.Equal(20, points[0].Threshold.Level);
            Assert.False(points[0].Threshold.IsNoResponse);
            // A filled masking column makes the row a masked threshold only and leaves the
            // unmasked threshold null.
            Assert.Null(points[1].Threshold);
            Assert.Equal(25, points[1].MaskedThreshold.Level);
            Assert.Equal(40, points[1].MaskedThreshold.MaskingLevel);
            // NR marks no response on the unmasked threshold. An empty masking column leaves the
            // masked threshold null.
            Assert.True(points[2].Threshold.IsNoResponse);
            Assert.Null(points[2].MaskedThreshold);
            Assert.Equal(Ear.Right, audiograms[1].Ear);
            Assert.Equal(Transducer.BoneConduction, audiograms[1].Transducer);
            Assert.Equal(15, Assert.Single(audiograms[1].Points).Threshold.Level);

            var record = Assert.Single(dataset.ABTestRecords);
            Assert.Equal(ABTestType.Word_Recognition, record.TestType);
            Assert.Equal(Ear.Left, record.Ear);
            Assert.False(record.IsAided);
            var result = Assert.Single(record.Results);
            Assert.Equal(40, result.Level);
            Assert.Equal(0.88, result.Percentage);

            Assert.Equal("Jane Doe", dataset.Metadata.SubjectName.Value.FirstName);
            Assert.Null(dataset.Metadata.SubjectName.Value.LastName);
            Assert.True(dataset.Metadata.CreatedDate.HasValue);
        }

        [Fact]
        public async Task DropsUntestedRowsUncomfortableLevelsAndAidedWordTests()
        {
            // CNT and DNT rows, the whole uncomfortable-level block, and an aided word test with a
            // two-level 50/60dB reading are all expected to leave nothing behind. Only the 4000 Hz
            // row survives.
            var dataset = await Extract.FromFile("patient.txt", string.Join("\n",
                "Air conduction, Right Ear",
                "1000, 30, , CNT",
                "2000, 35, , DNT",
                "4000, 40, , R",
                "",
                "Uncomfortable level, Right Ear",
                "1000, 100, , R",
                "",
                "WR Aided Right 92% at 50/60dB"));

            var point = Assert.Single(Assert.Single(dataset.Audiograms).Points);
            Assert.Equal(4000, point.Frequency);
            Assert.Empty(dataset.ABTestRecords);
        }

        /// <summary>
        /// Each case must be refused: an empty file, a speech line with no tone block, a row before
        /// any block heading, an ear named Both, and an unknown status X.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("WR Unaided Left 88% at 40dB")]
        [InlineData("500, 20\n\nAir conduction, Left Ear\n500, 20")]
        [InlineData("Air conduction, Left Ear\n500, 20\n\nWR Unaided Both 88% at 40dB")]
        [InlineData("Air conduction, Left Ear\n500, 20, , X")]
        public async Task BrokenFilesAreRefused(string content)
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => Extract.FromFile("patient.txt", content));
        }
    }
}
