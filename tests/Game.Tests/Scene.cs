using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using AccountService;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>
    /// Builds the start's scene in a fresh data folder and drives it through the console host.
    /// </summary>
    public abstract class Scene : IDisposable
    {
        protected readonly string data = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
        protected AccountServer service;

        protected Scene()
        {
            Engine.ResetScene();
            UnityEngine.Random.InitState(7);
            Application.persistentDataPath = data;
        }

        protected static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Starts the account service stand-in on a free loopback port.</summary>
        protected void StartService(string epubFolder = null)
        {
            service = new AccountServer(FreePort(), epubFolder, TextWriter.Null);
        }

        /// <summary>Builds the scene pointed at the service, or at a closed loopback port (offline).</summary>
        protected void Start()
        {
            Engine.ResetScene();
            GameStart.Build("http://127.0.0.1:" + (service != null ? service.Port : FreePort()) + "/{0}/");
            ConsoleHost.Wait(1);
        }

        /// <summary>Ends the program and starts it again on the same data folder.</summary>
        protected void Restart()
        {
            Engine.ResetScene();
            Start();
        }

        protected string Look() { return ConsoleHost.Look(); }

        protected void Do(string command)
        {
            string result = ConsoleHost.Execute(command);
            Assert.True(result == "ok", command + ": " + result);
        }

        protected void Shows(string text) { Assert.Contains(text, Look()); }

        protected void DoesNotShow(string text) { Assert.DoesNotContain(text, Look()); }

        public void Dispose()
        {
            Exception[] thrown = Engine.Exceptions.ToArray();
            Engine.ResetScene();
            if (service != null) service.Dispose();
            try { Directory.Delete(data, true); } catch (IOException) { }
            Assert.Empty(thrown);
        }
    }
}
