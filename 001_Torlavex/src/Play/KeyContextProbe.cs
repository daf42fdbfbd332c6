/*
 * Calls Switch at most once, on the first Update whose Key is pressed. The delegate is cleared
 * before it runs, so a re-entrant or throwing call cannot fire it again, and Switched records that
 * it ran.
 */
using Torlavex.Play;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Torlavex.Play
{
	/// <summary>
	/// Runs the delegate once, on the frame its key is pressed, then releases it and remembers that it fired.
	/// </summary>
	[DefaultExecutionOrder(75)]
	public sealed class KeyContextProbe : MonoBehaviour
	{
		public Key Key;
		public System.Action Switch;

		public bool Switched;

		void Update()
		{
			if (Switch == null || !KeyInput.Pressed(Key))
			{
				return;
			}
			var run = Switch;
			Switch = null;
			Switched = true;
			run();
		}
	}
}
