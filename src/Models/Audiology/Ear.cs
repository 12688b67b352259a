/*
 * The ear a measurement was taken on. No value stands for both ears.
 */
namespace DORRAVEL.Models.Audiology
{
    public enum Ear
    {
        Left,
        Right
    }
}
