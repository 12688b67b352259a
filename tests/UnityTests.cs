/*
 * Tests the XML format using documents built from small helpers. A session holds patient,
 * clinician and a sequence of actions, and each action holds tone and speech audiograms. The tests
 * cover how signal output codes map to ear and transducer, how intensities are scaled, how
 * unmasked and masked measurements at one frequency merge into one point, that only the last
 * action counts, and which missing or unknown elements cause refusal.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using DORRAVEL.Models.Audiology;
using Xunit;

namespace Audiograms.Tests
{
    public class UnityTests
    {
        /// <summary>
        /// The patient's first name, last name and number become the subject name and id. The
        /// clinician appears by name only, so ClinicianId is expected to stay null.
        /// </summary>
        private static string Document(params string[] actions)
        {
            return "<Session><Patient><FirstName>Ada</FirstName><LastName>Lovelace</LastName><Number>1234</Number></Patient>"
                + "<Clinician><Name>Dr Smith</Name></Clinician>" + string.Concat(actions) + "</Session>";
        }

        private static string Action(string date, params string[] audiograms)
        {
            return "<Action><CreateDate>" + date + "</CreateDate>" + string.Concat(audiograms) + "</Action>";
        }

        /// <summary>
        /// Both signal outputs carry the same code. One refusal case deletes only the second.
        /// </summary>
        private static string Tone(string output, params string[] points)
        {
            return "<AudiogramOfTonePoint><MeasurementConditions><SignalType1>Tone</SignalType1><SignalType2>NBN</SignalType2>"
                + "<SignalOutput1>" + output + "</SignalOutput1><SignalOutput2>" + output + "</SignalOutput2></MeasurementConditions>"
                + "<Points>" + string.Concat(points) + "</Points></AudiogramOfTonePoint>";
        }

        /// <summary>
        /// Intensity1 holds the level and Intensity2 the masking level. Here, -1000 in Intensity2
        /// gives no masked threshold, and -1000 in both drops the point.
        /// </summary>
        private static string Point(int frequency, string status, int intensity1, int intensity2)
        {
            return "<TonePoint><Freq1>" + frequency + "</Freq1><Status>" + status + "</Status><Intensity1>" + intensity1
                + "</Intensity1><Intensity2>" + intensity2 + "</Intensity2></TonePoint>";
        }

        /// <summary>
        /// Every speech point is marked as calculated. ScorePct is expected back as a fraction, so
        /// 88 becomes 0.88.
        /// </summary>
        private static string Speech(string output, string condition, int intensity, int score)
        {
            return "<AudiogramOfSpeechPoint><MeasurementConditions><SignalOutput1>" + output + "</SignalOutput1><Condition1>"
                + condition + "</Condition1></MeasurementConditions><Points><SpeechPoint><Intensity1>" + intensity
                + "</Intensity1><ScorePct>" + score + "</ScorePct><IsCalculated>true</IsCalculated></SpeechPoint></Points></AudiogramOfSpeechPoint>";
        }

        /// <summary>
        /// The reference document: a left headphone tone at 1000 Hz, one unaided speech result on
        /// the right, and one aided bone result on the left. The refusal cases edit this text.
        /// </summary>
        private static readonly string ValidDocument = Document(Action("2021-03-04T10:15:00",
            Tone("ACL", Point(1000, "NoStatus", 200, -1000)),
            Speech("ACR", "UnAided", 455, 88),
            Speech("BCL", "Aided", 500, 72)));

        [Fact]
        public async Task ReadsToneAndSpeechResultsWithMetadata()
        {
            var dataset = await Extract.FromFile("patient.xml", ValidDocument);

            var audiogram = Assert.Single(dataset.Audiograms);
            Assert.Equal(Ear.Left, audiogram.Ear);
            Assert.Equal(Transducer.Headphones, audiogram.Transducer);
            var point = Assert.Single(audiogram.Points);
            Assert.Equal(1000, point.Frequency);
            // An Intensity1 of 200 is expected to read as 20 dB, a scaling by ten.
            Assert.Equal(20, point.Threshold.Level);
            Assert.False(point.Threshold.IsNoResponse);
            Assert.Null(point.MaskedThreshold);

            var records = dataset.ABTestRecords.ToList();
            Assert.Equal(2, records.Count);
            Assert.All(records, r => Assert.Equal(ABTestType.Sentence_Recognition, r.TestType));
            Assert.Equal(Ear.Right, records[0].Ear);
            Assert.False(records[0].IsAided);
            var result = Assert.Single(records[0].Results);
            // A speech intensity of 455 is expected to read as 46, while in the masked tone test
            // 455 reads as 45.
            Assert.Equal(46, result.Level);
            Assert.Equal(0.88, result.Percentage, 6);
            Assert.True(result.IsCalculated);
            Assert.Equal(Transducer.BoneConduction, records[1].Transducer);
            Assert.True(records[1].IsAided);

            var metadata = dataset.Metadata;
            Assert.Equal("Ada", metadata.SubjectName.Value.FirstName);
            Assert.Equal("Lovelace", metadata.SubjectName.Value.LastName);
            Assert.Equal(1234, metadata.SubjectId);
            Assert.Equal("Dr Smith", metadata.ClinicianName.Value.FirstName);
            Assert.Null(metadata.ClinicianId);
            Assert.Equal(new DateTime(2021, 3, 4, 10, 15, 0), metadata.CreatedDate);
        }

        [Fact]
        public async Task KeepsOnlyTheLastActionAndSkipsBinauralOutputsAndEmptyLevels()
        {
            // The older action's bone point must vanish entirely. The 4000 Hz point with both
            // intensities at -1000 is dropped, and the ACBin output is skipped. One right
            // insert-phone audiogram remains, dated by the last action.
            var dataset = await Extract.FromFile("patient.xml", Document(
                Action("2020-01-01", Tone("BCR", Point(250, "NoStatus", 600, -1000))),
                Action("2021-03-04",
                    Tone("IPR", Point(500, "NoStatus", 150, -1000), Point(4000, "NoStatus", -1000, -1000)),
                    Tone("ACBin", Point(500, "NoStatus", 150, -1000)))));

            var audiogram = Assert.Single(dataset.Audiograms);
            Assert.Equal(Ear.Right, audiogram.Ear);
            Assert.Equal(Transducer.InsertPhone, audiogram.Transducer);
            Assert.Equal(500, Assert.Single(audiogram.Points).Frequency);
            Assert.Equal(new DateTime(2021, 3, 4), dataset.Metadata.CreatedDate);
        }

        [Fact]
        public async Task MaskedIntensityAndNoResponseStatusAreKeptApart()
        {
            // Two points at the same frequency merge into one. The plain point gives the unmasked
            // threshold. The NoResponse point gives a masked threshold with level 45 and masking
            // level 30, and only that one is marked as no response.
            var dataset = await Extract.FromFile("patient.xml", Document(Action("2021-03-04",
                Tone("ACL", Point(1000, "NoStatus", 200, -1000), Point(1000, "NoResponse", 455, 300)))));

            var point = Assert.Single(Assert.Single(dataset.Audiograms).Points);
            Assert.Equal(20, point.Threshold.Level);
            Assert.False(point.Threshold.IsNoResponse);
            Assert.Equal(45, point.MaskedThreshold.Level);
            Assert.Equal(30, point.MaskedThreshold.MaskingLevel);
            Assert.True(point.MaskedThreshold.IsNoResponse);
        }

        [Theory]
        [InlineData("<Number>1234</Number>", "")]
        [InlineData("<CreateDate>2021-03-04T10:15:00</CreateDate>", "")]
        [InlineData("(</?)TonePoint>", "$1Other>")]
        [InlineData("<SignalOutput2>ACL</SignalOutput2>", "")]
        [InlineData("<Intensity2>-1000</Intensity2>", "")]
        [InlineData("NoStatus", "Unknown")]
        public async Task IncompleteDocumentsAreRefused(string pattern, string replacement)
        {
            // Each case removes or renames one part: the patient number, the creation date, the
            // TonePoint elements, the second signal output, the masking intensity, or every
            // NoStatus value. In the TonePoint case, the captured < or </ keeps the tags well
            // formed.
            var document = Regex.Replace(ValidDocument, pattern, replacement);

            await Assert.ThrowsAsync<InvalidDataException>(() => Extract.FromFile("patient.xml", document));
        }
    }
}
