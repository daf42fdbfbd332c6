/*
 * The player's picture from the platform's account (Game Center on iOS, Google Play Games on
 * Android), and whether the player chose to show it instead of the game's drawn face. Start begins
 * the read once; Poll moves it on a frame at a time until it has Settled. Found is the picture the
 * platform gave (null when it has none, or on a platform without a route); Shown is what the
 * portraits draw. The choice is saved, and -accountPicture makes the account picture the default.
 */
using System;
using UnityEngine;

namespace Torlavex.UI
{
    public static class PlayerPicture
    {
        const string ChoiceKey = "torlavex-account-picture-v1";

        static bool started;
        static Texture2D found;

        /// Raised when the picture or the choice changes.
        public static event Action Changed;

        /// The platform the picture comes from, as the button names it; null where there is no route.
        public static string Platform => Application.platform switch
        {
            RuntimePlatform.IPhonePlayer => "Game Center",
            RuntimePlatform.Android => "Google Play",
            _ => null,
        };

        /// The account's picture, once read; null while none is known.
        public static Texture2D Found => found;

        /// Whether the read has finished, with or without a picture.
        public static bool Settled { get; private set; }

        /// Whether the player shows the account picture (when there is one) instead of the drawn face.
        public static bool UseAccount
        {
            get => PlayerPrefs.GetInt(ChoiceKey, LaunchArguments.Has("-accountPicture") ? 1 : 0) != 0;
            set
            {
                if (value == UseAccount) return;
                PlayerPrefs.SetInt(ChoiceKey, value ? 1 : 0);
                PlayerPrefs.Save();
                Changed?.Invoke();
            }
        }

        /// The picture the portraits draw: the account's when chosen and found, else null.
        public static Texture2D Shown => UseAccount ? found : null;

        /// Begins reading the account picture; later calls do nothing.
        public static void Start()
        {
            if (started) return;
            started = true;
            // Without a platform route there is nothing to wait for.
            if (Platform == null) Settled = true;
        }

        /// Moves the read on; called once a frame.
        public static void Poll()
        {
            if (!started) Start();
            if (Settled) return;
            // The platforms' account services are not linked into this player, so the read ends
            // without a picture.
            Settled = true;
            if (found != null) Changed?.Invoke();
        }
    }
}
