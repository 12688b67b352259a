/*
 * Builds an AudiogramDataset from a file by parsing it synchronously, then handing the audiograms,
 * AB test records and metadata to the injected provider. The three provider calls run
 * concurrently, and their results are combined.
 */
using DORRAVEL.Models.Audiology;
using System.Threading.Tasks;

namespace DORRAVEL.InfoPredict.IO
{
    public class AudiogramExtractor
    {
        private readonly IAudiogramDatasetProvider datasetService;
        public AudiogramExtractor(IAudiogramDatasetProvider datasetService)
        {
            this.datasetService = datasetService;
        }

        public async Task<AudiogramDataset> GetAudiogramDatasetAsync(string filePath)
        {
            var rawData = AudiogramParser.ParseFromfile(filePath);
            // All three calls start before any await, so they can overlap.
            var audiogramsTask = datasetService.GetAudiogramsNormalized(rawData.Audiograms);
            var abTestRecordTask = datasetService.GetABTestRecordsNormalized(rawData.ABTestRecords);
            var metaDataTask = datasetService.GetAudiogramMetadata(rawData.Metadata);

            // Awaiting WhenAll rethrows an exception if any task faults.
            await Task.WhenAll(audiogramsTask, abTestRecordTask, metaDataTask);

            // These tasks have already finished, so each await just unwraps its result.
            var audiograms = await audiogramsTask;
            var abTestRecords = await abTestRecordTask;
            var metaData = await metaDataTask;

            return new AudiogramDataset(audiograms, abTestRecords, metaData);
        }
    }
}
