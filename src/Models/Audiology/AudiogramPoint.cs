namespace DORRAVEL.Models.Audiology
{
    public class AudiogramPoint
    {
        public readonly int Frequency;
        public readonly Threshold Threshold;
        public readonly MaskedThreshold MaskedThreshold;

        /// <summary>
        /// Either threshold may be null when the point has no such measurement.
        /// </summary>
        public AudiogramPoint(int frequency, Threshold threshold, MaskedThreshold maskedThreshold)
        {
            Frequency = frequency;
            Threshold = threshold;
            MaskedThreshold = maskedThreshold;
        }
    }
}
