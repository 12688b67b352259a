/*
 * Bundles the audiograms, A/B test records and metadata gathered from one file, with fields that
 * cannot be reassigned after construction.
 */
using System.Collections.Generic;

using DORRAVEL.Models.Audiology;

namespace DORRAVEL.InfoPredict.IO
{
    internal class FileAudiogramDataset
    {
        public readonly AudiogramFileMetadata Metadata;
        public readonly IEnumerable<ABTestRecord> ABTestRecords;
        public readonly IEnumerable<Audiogram> Audiograms;

        /// <summary>
        /// Accepts read-only collections but exposes them only as sequences, storing the references
        /// as given.
        /// </summary>
        internal FileAudiogramDataset(IReadOnlyCollection<Audiogram> audiograms, 
            IReadOnlyCollection<ABTestRecord> abTestRecords, 
            AudiogramFileMetadata metadata)
        {
            Audiograms = audiograms;
            ABTestRecords = abTestRecords;
            Metadata = metadata;
        }

    }
}
