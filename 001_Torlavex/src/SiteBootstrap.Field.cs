/*
 * The main-thread parts of RedrawField, each run in a frame of its own once the workers have
 * prepared the field's maps: the hexes (ground zones, wild cover and cell appearance), the grass
 * over its new maps, the rocks handed to the birds, the canopy shadows, and the wildlife and the
 * camera's pan limits for the field as now drawn.
 */
using System.Threading.Tasks;
using Torlavex.Grass;
using Torlavex.Live;
using Torlavex.World;
using UnityEngine;

namespace Torlavex
{
    public sealed partial class SiteBootstrap
    {
        /// <summary>The ground's closed-field zones follow the field as drawn, and the view's cells are
        /// made again over the new restoration and forest-floor fields.</summary>
        void DrawFieldHexes(SiteData site, Task<Vector4[]> wild, Task<GrassSiteMaps> maps,
            Task<RestorationField> restoration, Task<RestorationField> forestFloor)
        {
            WildCover = wild;
            Ground?.SetFieldOpen(site.FieldDrawnOpen);
            View?.ReplaceCells(Ground, Settled(restoration), Settled(forestFloor));
        }

        /// <summary>The grass is attached again over the field's new maps (none when grass is off).</summary>
        void DrawFieldGrass(Task<GrassSiteMaps> maps)
        {
            GrassMaps = maps;
            if (grassRenderer != null) DestroyImmediate(grassRenderer.gameObject);
            grassRenderer = GrassRenderer.Attach(this);
        }

        /// <summary>The new rocks go to the chickens to perch on and to the owls for cover.</summary>
        void DrawBirdRocks(SiteData site) => GiveRocksToAnimals(chickens: true);

        /// <summary>The canopy shadows are made again for the field as drawn.</summary>
        void DrawCanopyShadows(SiteData site)
        {
            if (canopyShadows != null) DestroyImmediate(canopyShadows.gameObject);
            canopyShadows = CanopyShadows.Attach(WorldRoot, site, View, Canopies, Lighting);
        }

        /// <summary>The wildlife's drivers are made again (and wired) for the field as drawn, the
        /// camera pans over the land the field now takes, and the gates stand as held, else as the
        /// field is drawn (HoldGates).</summary>
        void PlaceWildlifeAndCamera(SiteData site, bool open)
        {
            if (living != null)
            {
                living.RemakeWildlife();
                WireWildlife();
            }
            if (CameraController != null) SetPanLimits();
            ((Torlavex.Play.IFieldOpening)this).HoldGates(gatesHeld);
        }
    }
}
