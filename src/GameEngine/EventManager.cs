using System.Collections.Generic;

namespace GameEngine_Battle
{
    /// <summary>
    /// The running events (by id) and the player's progress in each.
    /// </summary>
    public class EventManager
    {
        private static EventManager instance;
        public static EventManager Instance
        {
            get { return instance ?? (instance = new EventManager()); }
        }

        public Dictionary<int, EventSetting>  EventSettings = new Dictionary<int, EventSetting>();
        public Dictionary<int, UserEventData> UserEventData = new Dictionary<int, UserEventData>();
    }

    public class EventSetting
    {
        public int id;
        /// <summary>One entry per booster level, level 1 first.</summary>
        public List<IntimacyLevelSetting> intimacyLevelSetting = new List<IntimacyLevelSetting>();
    }

    public class IntimacyLevelSetting
    {
        public List<string> finishConversation = new List<string>();
    }

    public class UserEventData
    {
        /// <summary>1-based.</summary>
        public int boosterLevel;
    }

    public static class Extensions
    {
        /// <summary>The first item, or _default when there is none.</summary>
        public static T First<T>(IEnumerable<T> _source, T _default)
        {
            foreach (var item in _source)
            {
                return item;
            }
            return _default;
        }
    }
}
