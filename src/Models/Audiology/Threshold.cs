/*
 * One hearing threshold: a level in dB and whether no response was obtained at it.
 */
namespace DORRAVEL.Models.Audiology
{
    public class Threshold
    {
        public readonly int Level;
        public readonly bool IsNoResponse;

        public Threshold(int level, bool isNoResponse)
        {
            Level = level;
            IsNoResponse = isNoResponse;
        }
    }
}
