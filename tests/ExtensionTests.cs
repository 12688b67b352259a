/*
 * A path with an unread extension must fail with NotSupportedException even though no such file
 * exists, so the extension check comes before any file access. Upper-case .XML counts as unread,
 * unlike the lower-case .xml used in other tests.
 */
using System;
using System.Threading.Tasks;

using DORRAVEL.InfoPredict.IO;
using Example;
using Xunit;

namespace Audiograms.Tests
{
    public class ExtensionTests
    {
        [Theory]
        [InlineData("report.doc")]
        [InlineData("patient.XML")]
        public async Task OtherExtensionsAreRefusedBeforeTheFileIsOpened(string missingFile)
        {
            var extractor = new AudiogramExtractor(new PassThroughProvider());

            await Assert.ThrowsAsync<NotSupportedException>(() => extractor.GetAudiogramDatasetAsync(missingFile));
        }
    }
}
