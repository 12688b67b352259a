/*
 * Asynchronous contract that turns file metadata into AudiogramMetadata and returns normalized
 * collections of audiograms and A/B test records.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using DORRAVEL.Models.Audiology;

namespace DORRAVEL.InfoPredict.IO
{
    public interface IAudiogramDatasetProvider
    {
        Task<AudiogramMetadata> GetAudiogramMetadata(AudiogramFileMetadata metaData);

        Task<IReadOnlyCollection<Audiogram>> GetAudiogramsNormalized(IEnumerable<Audiogram> audiograms);
        Task<IReadOnlyCollection<ABTestRecord>> GetABTestRecordsNormalized(IEnumerable<ABTestRecord> abTestRecords);

    }
}
