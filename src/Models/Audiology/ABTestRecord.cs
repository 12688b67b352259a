/*
 * One speech-test run: its test type, ear, transducer, aided or unaided state and its scored
 * results. The constructor stores every argument as given in read-only fields.
 */
using System.Collections.Generic;

namespace DORRAVEL.Models.Audiology
{
    public class ABTestRecord
    {
        public readonly ABTestType TestType;
        public readonly Ear Ear;
        public readonly Transducer Transducer;
        public readonly bool IsAided;
        public readonly IReadOnlyCollection<ABTestResult> Results;

        public ABTestRecord(ABTestType testType,
            Ear ear,
            Transducer transducer,
            bool isAided,
            IReadOnlyCollection<ABTestResult> results)
        {
            TestType = testType;
            Ear = ear;
            Transducer = transducer;
            IsAided = isAided;
            Results = results;
        }
    }
}
