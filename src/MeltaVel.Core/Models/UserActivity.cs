/*
 * Records what a user is currently doing: idle, playing or installing a game. Build instances
 * through the three factories, which set the activity type and, except for idle, the game's slug
 * and title.
 */
namespace MeltaVel.Core.Models
{
    public class UserActivity
    {
        public UserActivityType ActivityType { get; set; }
        public string? GameSlug { get; set; }
        public string? GameTitle { get; set; }

        public static UserActivity Idle()
        {
            // Idle leaves `GameSlug` and `GameTitle` null, so consumers must check the type before
            // reading them.
            return new UserActivity { ActivityType = UserActivityType.Idle };
        }

        public static UserActivity Playing(string gameSlug, string gameTitle)
        {
            return new UserActivity
            {
                ActivityType = UserActivityType.Playing,
                GameSlug = gameSlug,
                GameTitle = gameTitle
            };
        }

        public static UserActivity Installing(string gameSlug, string gameTitle)
        {
            return new UserActivity
            {
                ActivityType = UserActivityType.Installing,
                GameSlug = gameSlug,
                GameTitle = gameTitle
            };
        }
    }
}
