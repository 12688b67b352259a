/*
 * One speech-test score: level in dB, a percentage that tests expect as a fraction, and whether
 * the score was calculated.
 */
namespace DORRAVEL.Models.Audiology
{
    public class ABTestResult
    {
        public readonly int Level;
        public readonly double Percentage;
        public readonly bool IsCalculated;

        public ABTestResult(int level, double percentage, bool isCalculated)
        {
            Level = level;
            Percentage = percentage;
            IsCalculated = isCalculated;
        }
    }
}
