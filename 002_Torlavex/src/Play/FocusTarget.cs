/*
 * The thing a pointer or the focus card stands on: a plant (or a fallen trunk), a building, a fence
 * post, the site's animals, or an ambient creature, with the hex it belongs to and where it was
 * picked on the screen and on the ground.
 */
using System.Collections.Generic;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed class FocusTarget
    {
        /// <summary>"plant", "building", "post", "animals" or "ambient".</summary>
        public string Kind;
        public SiteData.Cell Cell;
        /// <summary>The picked animals' ids (Kind "animals").</summary>
        public List<string> Animals = new List<string>();
        /// <summary>The ambient creature's id (Kind "ambient").</summary>
        public string AmbientId;
        /// <summary>The plant record's id and species (Kind "plant").</summary>
        public string PlantId;
        public string Species;
        /// <summary>The building's kind from the site's infrastructure (Kind "building").</summary>
        public string BuildingKind;
        /// <summary>Where it was picked, in window pixels.</summary>
        public Vector2 Screen;
        /// <summary>The ground point of the pick, in the site frame (x, z).</summary>
        public Vector2 Ground;
        /// <summary>The verb waiting for a second press to confirm (a plant's raze), or null.</summary>
        public FocusVerb? Armed;
    }
}
