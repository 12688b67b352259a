/*
 * Returns each parsed part unchanged: file metadata is rewrapped field for field, and the
 * audiogram and speech-test sequences are turned into lists. Every method finishes at once through
 * Task.FromResult.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using DORRAVEL.InfoPredict.IO;
using DORRAVEL.Models.Audiology;

namespace Example
{
    /// <summary>
    /// Hands the parsed parts back unchanged, as the simplest caller-side provider.
    /// </summary>
    public class PassThroughProvider : IAudiogramDatasetProvider
    {
        public Task<AudiogramMetadata> GetAudiogramMetadata(AudiogramFileMetadata metaData)
        {
            return Task.FromResult(new AudiogramMetadata(metaData.SubjectName, metaData.SubjectId,
                metaData.ClinicianName, metaData.ClinicianId, metaData.CreatedDate));
        }

        /// <summary>
        /// ToList walks the input once, here, so a lazy sequence from the parser is fixed before it
        /// reaches the dataset.
        /// </summary>
        public Task<IReadOnlyCollection<Audiogram>> GetAudiogramsNormalized(IEnumerable<Audiogram> audiograms)
        {
            return Task.FromResult<IReadOnlyCollection<Audiogram>>(audiograms.ToList());
        }

        public Task<IReadOnlyCollection<ABTestRecord>> GetABTestRecordsNormalized(IEnumerable<ABTestRecord> abTestRecords)
        {
            return Task.FromResult<IReadOnlyCollection<ABTestRecord>>(abTestRecords.ToList());
        }
    }
}
