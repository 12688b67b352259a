using System;
using System.IO;
using System.Threading.Tasks;

using DORRAVEL.InfoPredict.IO;
using DORRAVEL.Models.Audiology;
using Example;

namespace Audiograms.Tests
{
    /// <summary>
    /// Writes the content to a file of that name in a new temporary folder and reads it back as a
    /// caller does.
    /// </summary>
    internal static class Extract
    {
        internal static async Task<AudiogramDataset> FromFile(string fileName, string content)
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            try
            {
                var path = Path.Combine(folder, fileName);
                File.WriteAllText(path, content);
                return await new AudiogramExtractor(new PassThroughProvider()).GetAudiogramDatasetAsync(path);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
