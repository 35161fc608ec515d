using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Named pipe IPC between the primary app instance and context menu headless instances.
    /// Primary: listens for delegation. Headless: sends conversion requests.
    /// </summary>
    public class ContextMenuIpcService : IDisposable
    {
        private const string PipeName = "SelmeliaContextMenuPipe";
        private CancellationTokenSource? _cts;
        private Task? _serverTask;
        private bool _disposed;

        public event Func<ContextMenuRequest, Task<ContextMenuResponse>>? ConversionRequested;

        /// <summary>
        /// Primary instance: start listening for delegation requests.
        /// </summary>
        public void StartListening()
        {
            _cts = new CancellationTokenSource();
            _serverTask = Task.Run(() => ServerLoopAsync(_cts.Token));
        }

        /// <summary>
        /// Runs until the token is cancelled. A new pipe instance is created for each client, so
        /// the next client can connect while an earlier one is still being handled.
        /// </summary>
        private async Task ServerLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                NamedPipeServerStream? pipeServer = null;
                try
                {
                    // Each connection needs its own pipe instance (multiple clients can connect simultaneously)
                    // -1 = unlimited concurrent connections
                    pipeServer = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);

                    await pipeServer.WaitForConnectionAsync(ct);

                    // Handle this connection in the background and immediately start a new listener
                    var connectedPipe = pipeServer;
                    // Set to null so the finally block does not dispose the stream that the
                    // handler now owns.
                    pipeServer = null; // transfer ownership
                    _ = Task.Run(() => HandleConnectionAsync(connectedPipe), ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Small delay on error to prevent tight retry loop
                    System.Diagnostics.Debug.WriteLine($"[IPC Server] Error: {ex.Message}");
                    // Waits 500 ms after an error so a pipe that keeps failing does not spin the
                    // loop; if cancelled during this wait, the exception ends the loop.
                    await Task.Delay(500, ct);
                }
                finally
                {
                    pipeServer?.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads one JSON line, which is the request, and writes back one JSON line, which is the
        /// response. An empty or null request closes the pipe without replying, so the client reads
        /// null and converts the file itself.
        /// </summary>
        private async Task HandleConnectionAsync(NamedPipeServerStream pipe)
        {
            try
            {
                using (pipe)
                {
                    var reader = new StreamReader(pipe, leaveOpen: true);
                    var requestJson = await reader.ReadLineAsync();

                    if (string.IsNullOrEmpty(requestJson)) return;

                    var request = JsonSerializer.Deserialize<ContextMenuRequest>(requestJson);
                    if (request == null) return;

                    // Process the delegated conversion
                    ContextMenuResponse response;
                    if (ConversionRequested != null)
                    {
                        // The client stops waiting after its own timeout, 30 s by default, so a
                        // handler that runs longer than that leaves the headless process
                        // converting the same file as well.
                        response = await ConversionRequested(request);
                    }
                    else
                    {
                        response = new ContextMenuResponse { Success = false, Error = "No conversion handler registered." };
                    }

                    var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
                    var responseJson = JsonSerializer.Serialize(response);
                    await writer.WriteLineAsync(responseJson);
                    await writer.FlushAsync();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[IPC Server] Connection error: {ex.Message}");
            }
        }

        /// <summary>
        /// Headless instance: send a conversion request to the primary app via named pipe.
        /// Returns null if no primary app is listening.
        /// </summary>
        public static async Task<ContextMenuResponse?> SendConversionRequestAsync(
            ContextMenuRequest request, int timeoutMs = 30000)
        {
            try
            {
                using var pipeClient = new NamedPipeClientStream(
                    ".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

                // Throws TimeoutException after 2 s when no primary app has the pipe open; that is
                // reported below as "not running".
                await pipeClient.ConnectAsync(2000); // 2s max to see if app is running

                var writer = new StreamWriter(pipeClient, leaveOpen: true) { AutoFlush = true };
                var requestJson = JsonSerializer.Serialize(request);
                await writer.WriteLineAsync(requestJson);
                await writer.FlushAsync();

                var reader = new StreamReader(pipeClient, leaveOpen: true);

                using var cts = new CancellationTokenSource(timeoutMs);
                var readTask = reader.ReadLineAsync();
                var completed = await Task.WhenAny(readTask, Task.Delay(timeoutMs, cts.Token));

                // When the read does not finish in time, the result is null, so the caller
                // converts in-process.
                if (completed != readTask)
                {
                    return null;
                }

                var responseJson = await readTask;
                if (string.IsNullOrEmpty(responseJson)) return null;

                return JsonSerializer.Deserialize<ContextMenuResponse>(responseJson);
            }
            catch (TimeoutException)
            {
                return null; // App not running
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[IPC Client] Error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Cancelling stops the listen loop. Connections already being handled run to completion.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            try
            {
                _cts?.Cancel();
                _cts?.Dispose();
            }
            catch { }
        }
    }

    /// <summary>
    /// Request payload sent from headless instance to primary app.
    /// </summary>
    public class ContextMenuRequest
    {
        public string? InputPath { get; set; }
        public string? OutputFormat { get; set; }
        public string? ToolHint { get; set; }
    }

    /// <summary>
    /// Response from primary app back to headless instance.
    /// </summary>
    public class ContextMenuResponse
    {
        public bool Success { get; set; }
        public string? OutputPath { get; set; }
        public string? Error { get; set; }
    }
}
