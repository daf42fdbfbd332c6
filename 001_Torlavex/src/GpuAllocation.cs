/*
 * Each GPU buffer or render texture create is passed through a check. The check returns the object
 * when the driver made it, and otherwise releases it and throws AllocationFailedException with its
 * name and size. Buffers that pass are recorded under a lock, and released ones are pruned, so
 * Live can list what is still held. Separately, actions registered with ReleaseOnQuit run once
 * Unity reports that the application is quitting.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex
{
	/// <summary>
	/// Checks GPU buffer and render texture allocations, keeps a list of the live buffers for diagnostics,
	/// and runs registered releases when the application quits.
	/// </summary>
	public static class GpuAllocation
	{
		/// <summary>An allocation the GPU refused.</summary>
		public sealed class AllocationFailedException : InvalidOperationException
		{
			public AllocationFailedException(string message) : base(message) { }
		}

		/// <summary>The buffers that passed a check, with their names and sizes in bytes.</summary>
		private static readonly List<(GraphicsBuffer graphics, ComputeBuffer compute, string name, long bytes)> tracked = new();

		/// <summary>
		/// Returns the buffer when it is valid; otherwise releases it and throws.
		/// </summary>
		/// <param name="buffer">The result of the create, whatever it is.</param>
		/// <param name="name">For the report, what the failure was trying to make.</param>
		public static GraphicsBuffer Check(GraphicsBuffer buffer, string name)
		{
			if (buffer != null && buffer.IsValid())
			{
				// Count times stride is computed as a long, so a large buffer's byte size cannot
				// overflow an int.
				Track(buffer, compute: null, name, (long)buffer.count * buffer.stride);

				return buffer;
			}

			// The size is read before Release, and a null buffer reports 0 bytes.
			Exception failure = Failed(name, (buffer?.count ?? 0L) * (buffer?.stride ?? 0));
			buffer?.Release();
			throw failure;
		}

		/// <summary>
		/// Returns the buffer when it is valid; otherwise releases it and throws.
		/// </summary>
		/// <param name="buffer">The result of the create, whatever it is.</param>
		/// <param name="name">For the report, what the failure was trying to make.</param>
		public static ComputeBuffer Check(ComputeBuffer buffer, string name)
		{
			if (buffer != null && buffer.IsValid())
			{
				Track(graphics: null, buffer, name, (long)buffer.count * buffer.stride);

				return buffer;
			}

			Exception failure = Failed(name, (buffer?.count ?? 0L) * (buffer?.stride ?? 0));
			buffer?.Release();
			throw failure;
		}

		private static void Track(GraphicsBuffer graphics, ComputeBuffer compute, string name, long bytes)
		{
			lock (tracked)
			{
				// Pruning waits until the list passes 512 entries, so released buffers stay listed
				// until then; Live prunes first every time.
				if (tracked.Count > 512)
				{
					Prune();
				}

				// Each entry sets exactly one of graphics or compute, which Prune relies on to
				// pick the buffer to test.
				tracked.Add((graphics, compute, name, bytes));
			}
		}

		private static void Prune()
		{
			// Only buffers that are still valid stay in the list.
			tracked.RemoveAll(t => !(t.graphics != null ? t.graphics.IsValid() : t.compute != null && t.compute.IsValid()));
		}

		/// <summary>
		/// The names and sizes of the buffers that are still valid.
		/// </summary>
		public static List<(string name, long bytes)> Live()
		{
			lock (tracked)
			{
				Prune();

				return tracked.ConvertAll(t => (t.name, t.bytes));
			}
		}

		/// <summary>
		/// Creates the render texture, and throws when the driver refuses it.
		/// </summary>
		public static RenderTexture Create(RenderTexture texture)
		{
			if (texture.Create())
			{
				return texture;
			}

			// The size assumes 4 bytes per pixel whatever the format: 1920 × 1080 gives 8,294,400
			// bytes, reported as 7.9 MB.
			throw Failed(texture.name, (long)texture.width * texture.height * 4);
		}

		private static Exception Failed(string name, long bytes)
		{
			return new AllocationFailedException($"the GPU could not allocate \"{name ?? "a buffer"}\" ({bytes / 1048576.0:0.#} MB). It may be out of memory.");
		}

		/// <summary>The releases to run at quit.</summary>
		private static readonly List<Action> releases = new();

		/// <summary>
		/// Set while the application quits.
		/// </summary>
		public static bool Quitting { get; private set; }

		/// <summary>Registers a release to run when the application quits.</summary>
		public static void ReleaseOnQuit(Action release)
		{
			lock (releases)
			{
				releases.Add(release);
			}
		}

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void WatchQuit()
		{
			// Reset here, since static state can outlive a play session when the domain is not
			// reloaded.
			Quitting = false;

			lock (releases)
			{
				releases.Clear();
			}

			// Removed first so the handler is never registered twice.
			Application.quitting -= Quit;
			Application.quitting += Quit;
		}

		private static void Quit()
		{
			// Set before any release runs, so code they call can see the quit.
			Quitting = true;
			Action[] pending;

			lock (releases)
			{
				// Copied under the lock so the releases run outside it, and a release that
				// registers another does not change the list being walked.
				pending = releases.ToArray();
			}

			foreach (Action release in pending)
			{
				// Each release is caught on its own, so one failure only logs a warning and the
				// rest still run.
				try
				{
					release();
				}
				catch (Exception failure)
				{
					Debug.LogWarning("GPU buffers at quit: a release failed (" + failure.Message + ").");
				}
			}
		}
	}
}
