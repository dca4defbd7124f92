/*
 * Supplies the topic suggestions to show, chosen by the language currently held in
 * Settings.Language. Three fixed arrays, one per supported language, hold twelve entries each in
 * the same icon order. Each entry pairs an icon key, a topic label and the search text to run. Any
 * language outside the three yields an empty array after an error is logged.
 */
using ValtaNor.Core;

namespace Hermes.Forms
{
    public static class SuggestionUtils
    {
        private static readonly string Tag = Log.CreateLogTag(typeof(SuggestionUtils));

        /// <summary>
        /// Returns the shared static array itself, not a copy, so a caller that replaces an element
        /// or edits an entry changes what every later call receives.
        /// </summary>
        public static TopicSuggestion[] GetSuggestionsForCurrentLanguage()
        {
            // Reads Settings.Language on each call, so a language change takes effect on the next
            // call with no cached state to reset.
            switch (Settings.Language)
            {
                case HConstants.LanguageEnglish:
                    return EnglishSuggestions;
                case HConstants.LanguageFrench:
                    return FrenchSuggestions;
                case HConstants.LanguageKorean:
                    return KoreanSuggestions;
                // Reached for any value other than the three constants, including null when no
                // language is stored and AppResources.Culture is null.
                default:
                    Log.Error(Tag, "Failed to initialize suggestions because language is not set");
                    // A fresh empty array lets callers iterate without a null check.
                    return new TopicSuggestion[] { };
            }
        }

        /// <summary>
        /// Entries line up by index across the three arrays, with the same IconKey at each
        /// position. Query holds the search text for the array's language; in this array it differs
        /// from Topic only for the gaming and automotive entries.
        /// </summary>
        private static readonly TopicSuggestion[] EnglishSuggestions = new TopicSuggestion[]
        {
            new TopicSuggestion
            {
                IconKey = "TopicFinanceIcon",
                Topic = "finance",
                Query = "finance"
            },
            new TopicSuggestion
            {
                IconKey = "TopicTravelIcon",
                Topic = "travel",
                Query = "travel"
            },
            new TopicSuggestion
            {
                IconKey = "TopicCinemaIcon",
                Topic = "cinema",
                Query = "cinema"
            },
            new TopicSuggestion
            {
                IconKey = "TopicFashionIcon",
                Topic = "fashion",
                Query = "fashion"
            },
            new TopicSuggestion
            {
                IconKey = "TopicFoodIcon",
                Topic = "food",
                Query = "food"
            },
            new TopicSuggestion
            {
                IconKey = "TopicScienceIcon",
                Topic = "science",
                Query = "science"
            },
            new TopicSuggestion
            {
                IconKey = "TopicHealthIcon",
                Topic = "health",
                Query = "health"
            },
            new TopicSuggestion
            {
                IconKey = "TopicTechIcon",
                Topic = "gadgets",
                Query = "gadgets"
            },
            new TopicSuggestion
            {
                IconKey = "TopicMusicIcon",
                Topic = "music",
                Query = "music"
            },
            new TopicSuggestion
            {
                IconKey = "TopicGamesIcon",
                Topic = "gaming",
                Query = "games"
            },
            new TopicSuggestion
            {
                IconKey = "TopicFitnessIcon",
                Topic = "fitness",
                Query = "fitness"
            },
            new TopicSuggestion
            {
                IconKey = "TopicCarsIcon",
                Topic = "automotive",
                Query = "cars"
            }
        };

        /// <summary>
        /// Topic for the tech icon is "IT" here instead of "gadgets", so code matching on Topic
        /// sees different values per language at that position.
        /// </summary>
        private static readonly TopicSuggestion[] FrenchSuggestions = new TopicSuggestion[]
        {
            new TopicSuggestion
            {
                IconKey = "TopicFinanceIcon",
                Topic = "finance",
                Query = "la finance"
            },
            new TopicSuggestion
            {
                IconKey = "TopicTravelIcon",
                Topic = "travel",
                Query = "voyages"
            },
            new TopicSuggestion
            {
                IconKey = "TopicCinemaIcon",
                Topic = "cinema",
                Query = "cinéma"
            },
            new TopicSuggestion
            {
                IconKey = "TopicFashionIcon",
                Topic = "fashion",
                Query = "la mode"
            },
            new TopicSuggestion
            {
                IconKey = "TopicFoodIcon",
                Topic = "food",
                Query = "la cuisine"
            },
            new TopicSuggestion
            {
                IconKey = "TopicScienceIcon",
                Topic = "science",
                Query = "la science"
            },
            new TopicSuggestion
            {
                IconKey = "TopicHealthIcon",
                Topic = "health",
                Query = "la santé"
            },
            new TopicSuggestion
            {
                IconKey = "TopicTechIcon",
                Topic = "IT",
                Query = "l'informatique"
            },
            new TopicSuggestion
            {
                IconKey = "TopicMusicIcon",
                Topic = "music",
                Query = "la musique"
            },
            new TopicSuggestion
            {
                IconKey = "TopicGamesIcon",
                Topic = "gaming",
                Query = "jeux vidéo"
            },
            new TopicSuggestion
            {
                IconKey = "TopicFitnessIcon",
                Topic = "fitness",
                Query = "sport"
            },
            new TopicSuggestion
            {
                IconKey = "TopicCarsIcon",
                Topic = "automotive",
                Query = "voitures"
            }
        };

        /// <summary>
        /// Keeps the icon order but labels the fashion icon's topic "beauty" and the fitness icon's
        /// topic "health", so "health" appears twice in this array and Topic cannot serve as a
        /// unique key here.
        /// </summary>
        private static readonly TopicSuggestion[] KoreanSuggestions = new TopicSuggestion[]
        {
            new TopicSuggestion
            {
                IconKey = "TopicFinanceIcon",
                Topic = "finance",
                Query = "경제"
            },
            new TopicSuggestion
            {
                IconKey = "TopicTravelIcon",
                Topic = "travel",
                Query = "여행"
            },
            new TopicSuggestion
            {
                IconKey = "TopicCinemaIcon",
                Topic = "cinema",
                Query = "영화"
            },
            new TopicSuggestion
            {
                IconKey = "TopicFashionIcon",
                Topic = "beauty",
                Query = "패션"
            },
            new TopicSuggestion
            {
                IconKey = "TopicFoodIcon",
                Topic = "food",
                Query = "요리"
            },
            new TopicSuggestion
            {
                IconKey = "TopicScienceIcon",
                Topic = "science",
                Query = "과학"
            },
            new TopicSuggestion
            {
                IconKey = "TopicHealthIcon",
                Topic = "health",
                Query = "건강"
            },
            new TopicSuggestion
            {
                IconKey = "TopicTechIcon",
                Topic = "IT",
                Query = "IT"
            },
            new TopicSuggestion
            {
                IconKey = "TopicMusicIcon",
                Topic = "music",
                Query = "음악"
            },
            new TopicSuggestion
            {
                IconKey = "TopicGamesIcon",
                Topic = "gaming",
                Query = "게임"
            },
            new TopicSuggestion
            {
                IconKey = "TopicFitnessIcon",
                Topic = "health",
                Query = "운동"
            },
            new TopicSuggestion
            {
                IconKey = "TopicCarsIcon",
                Topic = "automotive",
                Query = "자동차"
            }
        };
    }

    /// <summary>
    /// Plain settable data holder; SuggestionUtils fills all three properties through object
    /// initializers, and nothing here checks their values.
    /// </summary>
    public class TopicSuggestion
    {
        public string IconKey { get; set; }
        public string Topic { get; set; }
        public string Query { get; set; }
    }
}
