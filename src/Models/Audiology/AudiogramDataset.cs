/*
 * Everything read from one file: tone audiograms, speech-test records and metadata, each stored as
 * given.
 */
using System.Collections.Generic;

namespace DORRAVEL.Models.Audiology
{
    public class AudiogramDataset
    {
        public readonly IReadOnlyCollection<Audiogram> Audiograms;
        public readonly IReadOnlyCollection<ABTestRecord> ABTestRecords;
        public readonly AudiogramMetadata Metadata;

        public AudiogramDataset(IReadOnlyCollection<Audiogram> audiograms,
            IReadOnlyCollection<ABTestRecord> abTestRecords,
            AudiogramMetadata metadata)
        {
            Audiograms = audiograms;
            ABTestRecords = abTestRecords;
            Metadata = metadata;
        }
    }
}
