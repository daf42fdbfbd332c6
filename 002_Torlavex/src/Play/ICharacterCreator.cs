/*
 * Contracts for the look-changing stage: a platform body and a mirror view. A caller opens the
 * stage, calls Show with a record, and reads View once RenderedFrames rises above zero. Catalog
 * stays null until the look resolves. If it cannot resolve, Problem gives the reason. Motion,
 * FaceView and Yaw are settable state, while Turn and SetViewSize act on the stage right away.
 */
using System.Collections.Generic;
using Torlavex.Presentation;
using UnityEngine;
using UnityEngine.InputSystem;
using Torlavex.UI;

namespace Torlavex.Play
{
    // The creator props: a platform the player stands on and a mirror to look at them.
    public interface ICharacterCreator
    {
        // The asset the stage is cast from, once its look has resolved. Null while it still is not.
        CharacterCatalog Catalog { get; }

        // Why it could not be cast. Null while all is well.
        string Problem { get; }

        // Whether the whole stage is in play.
        bool StageOpen { get; }

        // Raise the creator when someone comes to change how they look, and close it when they have.
        void OpenStage();
        void CloseStage();

        // Put the body on the stage wearing this look.
        void Show(CharacterRecord record);

        // The hairstyles this person can put on.
        IReadOnlyList<string> HairstylesOf(string sex);

        // The action the platform plays, and whether the face view is shown.
        string Motion { get; set; }
        bool FaceView { get; set; }

        // How the platform's angle to the lens turns.
        float Yaw { get; set; }
        void Turn(float degrees);

        // The region the mirror renders into.
        void SetViewSize(Vector2Int pixels);

        // What the mirror renders into, and how many frames it has rendered.
        Texture View { get; }
        /// <summary>
        /// Zero means View has not been drawn into yet, so a caller should wait for a rise before
        /// showing it.
        /// </summary>
        int RenderedFrames { get; }
    }
}
