/*
 * Declares everything a site needs from the object that hosts it: the HUD, camera, opening
 * sequence, travel director, terrain height, lighting, living world, seasons, server, clocks,
 * session, site report and world root. A site reads these members instead of reaching into the
 * scene. The default-bodied members at the end let a host leave out volunteer greetings and decor
 * pictures.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.Touch;
using Torlavex.World;
using Torlavex.Vegetation;
using Torlavex.CameraControl;

namespace Torlavex.Play
{
    /// <summary>What the site reaches its host through.</summary>
    public interface ISiteHost
    {
        UI.Hud Interface { get; }
        IFieldDev Dev { get; }

        /// <summary>
        /// These two are methods rather than properties, unlike the members around them; the
        /// interface does not say whether each call returns the same object.
        /// </summary>
        IRestSit RestSit();
        IShotView ShotView();
        /// <summary>The boulder piles.</summary>
        IReadOnlyList<(Vector2 center, float radius)> RockPiles { get; }
        ISiteCamera CameraController { get; }

        /// <summary>The field opening: the gate slide and the first meeting's entrance.</summary>
        IFieldOpening FieldOpening { get; }
        /// <summary>Where the first meeting opens, in the camera's own terms.</summary>
        CameraView ArrivalView { get; }
        ITravel Director { get; }

        string GlintHere();

        /// <summary>The site's terrain.</summary>
        object Ground { get; }
        /// <summary>Where the ground stands in the world at one position.</summary>
        float GroundY(float x, float z);

        /// <summary>The day and weather.</summary>
        ISiteLighting Lighting { get; }
        /// <summary>The animals, insects and falling fruit.</summary>
        ILivingWorld Living { get; }

        ServerPicker OpenServerPicker(ServerSetting prefill);
        SiteSeasons Seasons { get; }

        /// <summary>
        /// The goal is nullable, so null is a legal argument to MarkGoal.
        /// </summary>
        void MarkGoal(TutorialGuide.YardGoal? goal);
        void HoldGuide(bool held);

        /// <summary>Where the site belongs.</summary>
        ServerSetting Server { get; }
        /// <summary>The clock the site keeps now, in the server's ticks.</summary>
        double ServerNow { get; }
        double ActionNow { get; }
        /// <summary>The session, once one has been adopted.</summary>
        WorldSession Session { get; }
        /// <summary>The current site's whole report.</summary>
        SiteData Site { get; }
        string Status { get; }
        /// <summary>The in-scene map.</summary>
        IWorldView View { get; }

        /// <summary>The site's world-part container.</summary>
        Transform WorldRoot { get; }
        /// <summary>
        /// gameObject and transform match members that Unity's Component already has, so a
        /// MonoBehaviour host satisfies them without writing them.
        /// </summary>
        GameObject gameObject { get; }
        Material ghostMaterial { get; }
        IPlantPictures Pictures { get; }
        string siteId { get; }
        Transform transform { get; }

        /// <summary>Whether a volunteer greeting was delivered. Read before <see cref="ResetVolunteerGlint"/>.</summary>
        bool HasVolunteerGlint => false;

        /// <summary>
        /// The default accessors drop every handler, so a host that keeps this default never calls
        /// its subscribers, and unsubscribing does nothing.
        /// </summary>
        event Action<string, string, string, bool> VolunteerGreeted { add { } remove { } }

        /// <summary>
        /// The default does nothing, which matches the default HasVolunteerGlint, since that stays
        /// false.
        /// </summary>
        void ResetVolunteerGlint() { }

        /// <summary>
        /// Null by default, so readers have to allow for a host without decor pictures.
        /// </summary>
        IDecorPictures DecorPictures => null;

        /// <summary>Whether the view is the site's own: no travel or guided move steers the camera.</summary>
        bool FrameIsOurs() => Director?.Traveling != true && CameraController?.Guiding != true;

        /// <summary>Asks the world to let one of the player's dogs go, and tells the view so the dog
        /// leaves with a goodbye. The action's id, or null and why.</summary>
        (string id, string reason) DismissDog(string dogId)
        {
            View?.ExpectDismiss(dogId);
            return Session?.Submit(new Newtonsoft.Json.Linq.JObject { ["type"] = "dogs.dismiss", ["dog"] = dogId }) ?? (null, "not-connected");
        }

        /// <summary>The same for an animal named by its whole id.</summary>
        (string id, string reason) DismissAnimal(string animalId) => DismissDog(animalId);
    }
}
