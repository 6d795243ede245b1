/*
 * Reloads wall assets at the current display size and redraws the canvas. The
 * displaySizeReloadRunning flag is set for the whole run and cleared on every exit.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using NAudio.Wave;
using Vortice.Mathematics;
using WinRT.Interop;
using MessagePack;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Xml.Serialization;

using Microsoft.UI.Xaml.Controls;

namespace PribeZa
{
	sealed partial class LSSS_World
	{
		// displaySizeReloadRunning and reportedClipboardReadFailures stand in LSSS_World.cs

		async Task ReloadDisplayResolutionWallsAsync(string[] keys)
		{
			displaySizeReloadRunning = true;
			try
			{
				foreach (var key in keys)
				{
					// Stops between keys once the world is closed. The finally block still clears
					// the running flag.
					if (closed) return;
					await assets.ReloadAtDisplaySizeAsync(key, lifetime.Token);
				}
				// Invalidates the canvas once, after every key has loaded, not once per key.
				SceneCanvas?.Invalidate();
			}
			catch (OperationCanceledException) { }
			catch (Exception ex)
			{
				// Post-increment means only the first failure is recorded. Later failures only
				// raise the counter.
				if (reportedReloadFailures++ == 0) RecordWorldException("表示の大きさに合わせた読み直し", ex);
			}
			finally { displaySizeReloadRunning = false; }
		}
	}
}
