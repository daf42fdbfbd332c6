/*
 * Builds dog-related sentences from a name and a sex string, choosing pronouns and a noun so every
 * message words the dog the same way.
 */
namespace Torlavex.UI
{
    // <summary>
    // How the game words about a dog, so the wording stays consistent: “male” and
    // “female” read he/she, anything else reads “they”. Pure functions; no Unity.
    // </summary>
    public static class DogWords
    {
        public const string Stay = "Stay!";

        // male/female/unknown (anything else counts as unknown) → subject, object and noun.
        public static (string Subject, string Object, string Noun) Of(string sex)
        {
            // Matching is exact and case-sensitive, so "Male" or null gets the neutral forms. E.g.
            // DismissQuestion("Koa", "female") reads "Koa was a good girl, but she'll be
            // happier…".
            switch (sex)
            {
                case "male": return ("he", "him", "boy");
                case "female": return ("she", "her", "girl");
                default: return ("they", "them", "dog"); // unknown
            }
        }

        public static string DismissQuestion(string name, string sex)
        {
            var (subject, _, noun) = Of(sex);
            return $"{name} was a good {noun}, but {subject}'ll be happier living elsewhere. Or do you want to change your mind?";
        }

        public static string LetGo(string sex) => $"Let {Of(sex).Object} go";
    }
}
