/*
 * One ear's tone thresholds for one transducer, set once by the constructor.
 */
using System.Collections.Generic;

namespace DORRAVEL.Models.Audiology
{
    public class Audiogram
    {
        public readonly IReadOnlyCollection<AudiogramPoint> Points;
        public readonly Transducer Transducer;
        public readonly Ear Ear;

        public Audiogram(IReadOnlyCollection<AudiogramPoint> points, Transducer transducer, Ear ear)
        {
            Points = points;
            Transducer = transducer;
            Ear = ear;
        }
    }
}
