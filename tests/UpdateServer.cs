/*
 * Test HTTP server for the updater. It claims a free loopback port, then answers each request on a
 * background thread: a path ending in .zip gets Archive and is counted, and any other path gets
 * Version as UTF-8. Tests may change Version and Archive between requests. Dispose closes the
 * listener, which ends the serving thread.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// Serves the version text at /version and the archive at /update.zip on a loopback port of its own.
internal sealed class UpdateServer : IDisposable
{
    private readonly HttpListener listener = new HttpListener();

    internal UpdateServer()
    {
        // Port 0 lets the OS pick a free port; the probe is stopped so that HttpListener can bind
        // the same port under the URL built from it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        // Runs in the background, so a thread blocked in GetContext does not keep the test process
        // alive.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    internal String Url { get; }

    internal String Version { get; set; } = "2.0.0";

    internal Byte[] Archive { get; set; } = MakeArchive("new");

    internal Int32 ArchiveRequests { get; private set; }

    // An install folder "app" holding the script "program" and the folder "data".
    internal static Byte[] MakeArchive(String programText)
    {
        using (MemoryStream memory = new MemoryStream())
        {
            using (ZipArchive zip = new ZipArchive(memory, ZipArchiveMode.Create))
            {
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry("app/program").Open()))
                {
                    // The script records its working directory in launched.txt, which the launch
                    // test reads; programText, such as "new" or "old", tells archives apart.
                    writer.Write("#!/bin/sh\n# " + programText + "\npwd > launched.txt\n");
                }
                // An empty file, so that extracting the archive creates the data folder.
                zip.CreateEntry("app/data/readme.txt");
            }
            // Read only after the ZipArchive is disposed, because disposing writes the archive's
            // central directory.
            return memory.ToArray();
        }
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (Exception)
            {
                return;
            }
            Byte[] body = Encoding.UTF8.GetBytes(Version);
            // /update.zip gets the archive, while /version and any other path get the version
            // text.
            if (context.Request.Url.AbsolutePath.EndsWith(".zip"))
            {
                ArchiveRequests++;
                body = Archive;
            }
            // The length is set before the body is written.
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        listener.Close();
    }
}
