/*
 * Registers the HTTP API under /api: JSON endpoints that read the discovery and receiver services,
 * start and stop receivers, stream or snapshot JPEG frames, report health, and stop the process.
 * Every handler gets DiscoveryService or ReceiverService by injection, so all requests share the
 * same source list and connections. The stream and snapshot handlers both subscribe to
 * ReceiverService.VideoFrame for the life of one request and filter it by source id. Both remove
 * that handler in finally, so a finished or aborted request leaves nothing attached.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using OMTPlayer.Models;
using OMTPlayer.Services;

namespace OMTPlayer.Api;

public static class Endpoints
{
    /// <summary>
    /// Adds every route to the app; each path declared below is relative to the /api group.
    /// </summary>
    public static void MapAllEndpoints(this WebApplication app)
    {
        var api = app.MapGroup("/api");

        // GET /api/sources — list discovered OMT sources
        api.MapGet("/sources", (DiscoveryService disc) =>
            Results.Ok(new { count = disc.GetSources().Count, sources = disc.GetSources() }));

        // GET /api/sources/{id}
        api.MapGet("/sources/{id}", (string id, DiscoveryService disc) =>
        {
            var src = disc.GetSource(id);
            return src is not null ? Results.Ok(src) : Results.NotFound();
        });

        // POST /api/connect  { sourceId, mode?, quality?, preferredFormat?, ... }
        api.MapPost("/connect", (ConnectRequest req, ReceiverService recv) =>
        {
            // The id is passed on its own and also sits inside req. The result only reports
            // whether Connect returned true and gives no detail on why it failed.
            var ok = recv.Connect(req.SourceId, req);
            return ok
                ? Results.Ok(new { success = true, sourceId = req.SourceId })
                : Results.BadRequest(new { success = false, message = "Failed to connect" });
        });

        // POST /api/disconnect/{id}
        api.MapPost("/disconnect/{id}", (string id, ReceiverService recv) =>
        {
            // Disconnect returns nothing to check, so this replies success for any id, including
            // one that was never connected.
            recv.Disconnect(id);
            return Results.Ok(new { success = true, id });
        });

        // GET /api/stats
        api.MapGet("/stats", (ReceiverService recv) =>
            Results.Ok(recv.GetAllStats()));

        // GET /api/stats/{id}
        api.MapGet("/stats/{id}", (string id, ReceiverService recv) =>
        {
            var s = recv.GetStats(id);
            return s is not null ? Results.Ok(s) : Results.NotFound();
        });

        // ── GET /api/stream/{id} ────────────────────────────────────────────────
        // MJPEG multipart stream. Frames are buffered server-side so the browser
        // always gets the latest frame (back-pressure protection).
        api.MapGet("/stream/{id}", async (string id, HttpContext ctx, ReceiverService recv) =>
        {
            // Connection state is checked only once, here; the streaming loop below does not check
            // it again.
            if (!recv.IsConnected(id))
            {
                ctx.Response.StatusCode = 404;
                await ctx.Response.WriteAsync("Source not connected");
                return;
            }

            // Each part carries one JPEG, and the browser replaces the previous image with every
            // part that follows the omtframe boundary.
            ctx.Response.ContentType = "multipart/x-mixed-replace; boundary=omtframe";
            ctx.Response.Headers.CacheControl = "no-cache, no-store";
            ctx.Response.Headers.Connection   = "keep-alive";

            var ct = ctx.RequestAborted;

            // Keep only the most-recent frames — if the browser is slow, drop old frames
            var frameQueue = new BlockingCollection<byte[]>(boundedCapacity: 3);

            // Runs on whichever thread raises VideoFrame and never blocks. With capacity 3, a
            // fourth frame arriving before the writer takes any drops the oldest first, leaving
            // frames 2, 3 and 4 queued.
            void OnFrame(string sid, byte[] jpeg)
            {
                if (sid != id || frameQueue.IsAddingCompleted) return;
                // Drain stale frames so we always push the newest one
                while (frameQueue.Count >= frameQueue.BoundedCapacity)
                    frameQueue.TryTake(out _);
                // The request may end between the check above and this add.
                try { frameQueue.TryAdd(jpeg); } catch (InvalidOperationException) { }
            }

            recv.VideoFrame += OnFrame;
            try
            {
                // The 200 ms timeout on TryTake wakes the loop even when no frames arrive. When ct
                // is cancelled, TryTake throws OperationCanceledException, and the catch below
                // turns that into a normal end of the response.
                while (!ct.IsCancellationRequested)
                {
                    if (frameQueue.TryTake(out var jpeg, 200, ct))
                    {
                        // The leading CRLF ends the previous part's body, and Content-Length gives
                        // the exact JPEG size for this part.
                        var header = $"\r\n--omtframe\r\nContent-Type: image/jpeg\r\nContent-Length: {jpeg.Length}\r\n\r\n";
                        await ctx.Response.WriteAsync(header, ct);
                        await ctx.Response.Body.WriteAsync(jpeg, ct);
                        // Flushing after each frame pushes it to the browser at once instead of
                        // waiting for the response buffer to fill.
                        await ctx.Response.Body.FlushAsync(ct);
                    }
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Unsubscribing comes first so no new frames arrive. CompleteAdding then makes any
                // OnFrame call already in flight return early or have its add rejected.
                recv.VideoFrame -= OnFrame;
                frameQueue.CompleteAdding();
            }
        });

        // ── GET /api/snapshot/{id} ──────────────────────────────────────────────
        // Returns a single JPEG of the next available frame (for thumbnails)
        api.MapGet("/snapshot/{id}", async (string id, HttpContext ctx, ReceiverService recv) =>
        {
            if (!recv.IsConnected(id))
            {
                ctx.Response.StatusCode = 404;
                await ctx.Response.WriteAsync("Source not connected");
                return;
            }

            // Only the first matching frame completes the task, because TrySetResult ignores
            // frames that arrive later but before the handler is removed.
            var tcs = new TaskCompletionSource<byte[]>();
            // After 5000 ms the registration cancels the task, which makes the await below throw
            // TaskCanceledException.
            using var cts = new CancellationTokenSource(5000);
            cts.Token.Register(() => tcs.TrySetCanceled());

            void OnFrame(string sid, byte[] jpeg)
            {
                if (sid == id) tcs.TrySetResult(jpeg);
            }

            recv.VideoFrame += OnFrame;
            try
            {
                var jpeg = await tcs.Task;
                ctx.Response.ContentType = "image/jpeg";
                ctx.Response.Headers.CacheControl = "no-cache";
                await ctx.Response.Body.WriteAsync(jpeg);
            }
            catch (TaskCanceledException)
            {
                // The source is connected, but no frame for it arrived within the 5 second window.
                ctx.Response.StatusCode = 504;
                await ctx.Response.WriteAsync("Timeout");
            }
            finally { recv.VideoFrame -= OnFrame; }
        });

        // GET /api/health
        api.MapGet("/health", (DiscoveryService disc, ReceiverService recv) =>
            Results.Ok(new
            {
                status     = "ok",
                platform   = "Windows",
                runtime    = RuntimeInformation.FrameworkDescription,
                time       = DateTime.UtcNow,
                sources    = disc.GetSources().Count,
                connected  = recv.GetAllStats().Count,
                protocol   = new
                {
                    name               = "Open Media Transport",
                    transport          = "TCP",
                    defaultPorts       = "6400-6600",
                    discovery          = "DNS-SD (UDP 5353) / Discovery Server (TCP 6399)",
                    compression        = "VMX",
                    audioFormat        = "32-bit float PCM, up to 32 channels @ 48kHz",
                    license            = "MIT",
                }
            }));

        // POST /api/shutdown – gracefully stop the host (used by launcher)
        api.MapPost("/shutdown", (ReceiverService recv, IHostApplicationLifetime lifetime) =>
        {
            // Runs in the background so the 200 reply is returned now. The receiver is disposed
            // first, the host is asked to stop 300 ms later, and Environment.Exit(0) follows
            // another 500 ms after that whether or not the host has finished.
            _ = Task.Run(async () =>
            {
                recv.Dispose();
                await Task.Delay(300);
                lifetime.StopApplication();
                // Allow the host time to flush, then force-exit so ReadKey / Console
                // threads cannot keep the process alive after StopApplication.
                await Task.Delay(500);
                Environment.Exit(0);
            });
            return Results.Ok(new { status = "shutting_down" });
        });
    }
}
