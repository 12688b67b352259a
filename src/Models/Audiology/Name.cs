/*
 * An immutable person name. The constructor is private, so a name can only be made through the two
 * factories. A single-part name leaves LastName null, and a default instance has both parts null.
 */
namespace DORRAVEL.Models.Audiology
{
    public struct Name
    {
        public readonly string FirstName;
        public readonly string LastName;

        private Name(string firstName, string lastName)
        {
            FirstName = firstName;
            LastName = lastName;
        }

        public static Name FromTwoPartName(string firstName, string lastName)
        {
            return new Name(firstName, lastName);
        }

        /// <summary>
        /// The name is kept whole as FirstName; LastName stays null.
        /// </summary>
        public static Name FromSingleName(string name)
        {
            return new Name(name, null);
        }
    }
}
