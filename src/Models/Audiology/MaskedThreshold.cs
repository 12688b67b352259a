/*
 * A threshold measured with masking noise. It adds the masking level to the inherited level and
 * no-response flag.
 */
namespace DORRAVEL.Models.Audiology
{
    public class MaskedThreshold : Threshold
    {
        public readonly int MaskingLevel;

        public MaskedThreshold(int level, int maskingLevel, bool isNoResponse)
            : base(level, isNoResponse)
        {
            MaskingLevel = maskingLevel;
        }
    }
}
