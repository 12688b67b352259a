/*
 * The kinds of speech-recognition test a record can hold.
 */
namespace DORRAVEL.Models.Audiology
{
    public enum ABTestType
    {
        Word_Recognition,
        Sentence_Recognition
    }
}
