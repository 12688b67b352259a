/*
 * Command-line reader that runs every path given as an argument through one AudiogramExtractor
 * backed by the pass-through provider, then prints the dataset as indented text. A failure on one
 * file is printed under its path and the loop moves on to the next file. Printing shows tone
 * audiograms first, then speech-test records, then subject, clinician and date metadata.
 */
using System;
using System.Threading.Tasks;

using DORRAVEL.InfoPredict.IO;
using DORRAVEL.Models.Audiology;

namespace Example
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var extractor = new AudiogramExtractor(new PassThroughProvider());
            foreach (var filePath in args)
            {
                Console.WriteLine(filePath);
                try
                {
                    Print(await extractor.GetAudiogramDatasetAsync(filePath));
                }
                catch (Exception e)
                {
                    // Any exception is caught here, including the NotSupportedException expected
                    // for an unread extension, and is shown as type name and message on one line.
                    Console.WriteLine($"  {e.GetType().Name}: {e.Message}");
                }
            }
        }

        private static void Print(AudiogramDataset dataset)
        {
            foreach (var audiogram in dataset.Audiograms)
            {
                Console.WriteLine($"  Audiogram {audiogram.Ear} {audiogram.Transducer}");
                foreach (var point in audiogram.Points)
                {
                    // A point may hold only one of its two thresholds, so a missing one prints as
                    // a dash.
                    var threshold = point.Threshold == null
                        ? "-"
                        : $"{point.Threshold.Level} dB noResponse={point.Threshold.IsNoResponse}";
                    var masked = point.MaskedThreshold == null
                        ? "-"
                        : $"{point.MaskedThreshold.Level} dB masking={point.MaskedThreshold.MaskingLevel} dB noResponse={point.MaskedThreshold.IsNoResponse}";
                    Console.WriteLine($"    {point.Frequency} Hz: unmasked {threshold}; masked {masked}");
                }
            }

            foreach (var record in dataset.ABTestRecords)
            {
                Console.WriteLine($"  {record.TestType} {record.Ear} {record.Transducer} aided={record.IsAided}");
                foreach (var result in record.Results)
                {
                    Console.WriteLine($"    {result.Level} dB: {result.Percentage} calculated={result.IsCalculated}");
                }
            }

            var metadata = dataset.Metadata;
            Console.WriteLine($"  Subject: {Format(metadata.SubjectName)} id={metadata.SubjectId}");
            Console.WriteLine($"  Clinician: {Format(metadata.ClinicianName)} id={metadata.ClinicianId}");
            // A null CreatedDate formats as an empty string, which leaves the label alone on the
            // line.
            Console.WriteLine($"  Created: {metadata.CreatedDate:yyyy-MM-dd HH:mm:ss}");
        }

        private static string Format(Name? name)
        {
            // A single-part name has a null LastName, which interpolates as empty, so Trim removes
            // the trailing space.
            return name.HasValue ? $"{name.Value.FirstName} {name.Value.LastName}".Trim() : "";
        }
    }
}
