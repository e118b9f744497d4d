/*
 * Languages of the data; each maps to a culture name.
 */
namespace Intel.DSA.CrossCommonCore.Rules.Enums
{
    public enum UserLanguage
    {
        English,
        French,
        German,
        Spanish,
        Japanese
    }
}
