/*
 * Copies text to the system clipboard through GUIUtility.systemCopyBuffer and confirms it by
 * reading the buffer straight back. A mismatch or an exception counts as failure: it is logged,
 * returned in problem, and leaves LastCopied as it was.
 */
using System;
using UnityEngine;

namespace Torlavex.UI
{
    /// <summary>
    /// The one path a window's text takes onto the device's
    /// clipboard, checked by reading it back.
    /// </summary>
    public static class Clipboard
    {
        /// <summary>The app's name on its android clipboard tag.</summary>
        public const string AndroidLabel = "Torlavexation";

        /// <summary>What the device's clipboard is known to hold: what
        /// was last copied, on every path.</summary>
        public static string LastCopied { get; private set; }

        /// <summary>Puts the text on the device's clipboard; true when
        /// it took. What went wrong is given back in problem, and
        /// logged.</summary>
        public static bool Copy(string text, out string problem)
        {
            problem = null;
            // Null is copied as empty text, and reported as such.
            if (text == null) text = "";
            try
            {
                GUIUtility.systemCopyBuffer = text;
                // Any other text read back, including none, counts as failure.
                if (GUIUtility.systemCopyBuffer != text)
                    problem = "The clipboard holds other text after the copy (GUIUtility.systemCopyBuffer).";
            }
            catch (Exception e)
            {
                problem = e.GetType().Name + ": " + e.Message;
            }
            if (problem != null)
            {
                Debug.LogError("Clipboard: the copy failed. " + problem);
                return false;
            }
            // Set only when the copy took, so a failed copy keeps the previous text.
            LastCopied = text;
            Debug.Log("Clipboard: copied " + text.Length + " characters.");
            return true;
        }
    }
}
