/*
 * Relays loopback TCP connections on one port to a set of local worker ports. Start stores the
 * worker ports, allocates a matching Busy counter per worker and starts AcceptLoop, which hands
 * each client to Handle without awaiting it. Handle reads the first chunk, gets a worker from
 * Pick, connects, replays the chunk and pipes both directions until one ends. Pick increments a
 * worker's Busy count, and each failed connect or finished relay decrements it, so Busy tracks
 * in-flight connections per worker.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace TelteVex;

/// <summary>Yerel dinleyici: gelen her bağlantıyı en az meşgul PHP işçisine yönlendirir.</summary>
public static class PhpPool
{
    /// <summary>
    /// Parallel arrays: Busy[i] counts the open connections currently assigned to Ports[i].
    /// </summary>
    private static int[] Ports = Array.Empty<int>();
    private static int[] Busy = Array.Empty<int>();
    /// <summary>
    /// Rotating start index; the scan begins one worker later on each pick, so ties among equal
    /// counts spread across workers.
    /// </summary>
    private static int Rr;
    private static readonly object PickLock = new();
    private static TcpListener? Listener;

    public static bool Start(int listenPort, int[] workerPorts)
    {
        Ports = workerPorts;
        Busy = new int[workerPorts.Length];
        // Listening on loopback only accepts local connections; up to 512 pending connections can
        // queue. On failure the loop is never started.
        try { Listener = new TcpListener(IPAddress.Loopback, listenPort); Listener.Start(512); }
        catch (Exception e) { Program.Log($"dağıtıcı {listenPort} açılamadı: {e.Message}"); return false; }
        _ = Task.Run(AcceptLoop);
        Program.Log($"dağıtıcı {listenPort} → {string.Join(",", workerPorts)}");
        return true;
    }

    private static async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await Listener!.AcceptTcpClientAsync(); }
            catch (ObjectDisposedException) { break; }
            catch { continue; }          // Accept hatası (geçici) — dağıtıcı ölmeyecek, sonraki bağlantı alınmaya devam edecek
            // bağlantıyı tamamlamasını bekleme — sonraki istek hemen alınmalı
            _ = Task.Run(() => Handle(client));
        }
    }

    private static int Pick(int skip)
    {
        // Example: three workers, Busy {2,0,0}, Rr becomes 5, so the scan order is 2,0,1 and
        // worker 2 wins because later ties don't replace it. The uint cast keeps the index
        // non-negative after Rr wraps. skip excludes one worker, so a single worker with skip 0
        // returns -1. Volatile reads are used because decrements happen outside the lock.
        lock (PickLock) { int start = unchecked(++Rr); int best = -1; for (int k = 0; k < Ports.Length; k++) { int i = (int)((uint)(start + k) % (uint)Ports.Length); if (i == skip) continue; if (best < 0 || Volatile.Read(ref Busy[i]) < Volatile.Read(ref Busy[best])) best = i; } if (best >= 0) Interlocked.Increment(ref Busy[best]); return best; }
    }

    private static async Task Pipe(Stream from, Stream to)
    {
        // Swallowing errors makes a reset or closed socket end that direction quietly, like a
        // normal close.
        try { await from.CopyToAsync(to); } catch { }
    }

    private static async Task Handle(TcpClient client)
    {
        // Timing covers the whole relay, including piping, not just the connect.
        var sw = Stopwatch.StartNew();
        // Declared outside the using block so the slow-request log after disposal can still read
        // them.
        string line = "";
        int worker = -1;
        using (client)
        {
            client.NoDelay = true;
            var cs = client.GetStream();
            // One read of up to 16 KB; it holds whatever arrived first, which may be only part of
            // the request.
            var first = new byte[16384];
            int n;
            try { n = await cs.ReadAsync(first); } catch { return; }
            if (n <= 0) return;
            // Only the first line, at most 200 bytes, is kept; it is used solely in the
            // slow-request log.
            int lf = Array.IndexOf(first, (byte)'\n', 0, n);
            line = System.Text.Encoding.ASCII.GetString(first, 0, lf > 0 ? Math.Min(lf, 200) : Math.Min(n, 200)).TrimEnd('\r');
            // işçiye bağlanılamazsa bağlantı düşmesin — diğerine geç
            TcpClient? back = null;
            // At most one attempt per worker. Each retry skips only the previously failed worker,
            // so with three workers the first failure can be picked again on the third attempt.
            for (int attempt = 0; attempt < Ports.Length && back is null; attempt++)
            {
                worker = Pick(attempt == 0 ? -1 : worker);
                if (worker < 0) break;
                var b = new TcpClient { NoDelay = true };
                // A failed connect releases the count Pick added.
                try { await b.ConnectAsync(IPAddress.Loopback, Ports[worker]); back = b; }
                catch { b.Dispose(); Interlocked.Decrement(ref Busy[worker]); }
            }
            // If every attempt fails, the client is closed with nothing sent.
            if (back is null) return;
            try
            {
                using (back)
                {
                    // The first chunk was already consumed from the client stream, so it must
                    // reach the worker before piping begins or the worker would miss the start of
                    // the request.
                    var bs = back.GetStream();
                    // İlk okunanı işçiye yaz, sonra iki yönlü aktar
                    await bs.WriteAsync(first.AsMemory(0, n));
                    var c1 = Pipe(cs, bs); var c2 = Pipe(bs, cs);
                    await Task.WhenAny(c1, c2);   // yönlerden biri bitince bağlantı kapanır
                }
            }
            catch { }
            finally { Interlocked.Decrement(ref Busy[worker]); }
        }
        // 2 sn'yi aşan istekler süre ve istek satırıyla günlüğe yazılır
        if (sw.ElapsedMilliseconds > 2000) Program.Log($"yavaş istek {sw.ElapsedMilliseconds} ms (işçi {worker}): {line}");
    }
}
