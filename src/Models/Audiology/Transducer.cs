/*
 * How the test signal was delivered, for audiograms and speech records.
 */
namespace DORRAVEL.Models.Audiology
{
    public enum Transducer
    {
        AirConduction,
        BoneConduction,
        Headphones,
        InsertPhone
    }
}
