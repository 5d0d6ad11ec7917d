using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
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
            ConsoleHost.framesPerCommand = 60;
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
            Start();
        }

        /// <summary>Creates an account on the service, as its register route does.</summary>
        protected void CreateAccount(string email, string password)
        {
            using (HttpClient client = new HttpClient())
            {
                string body = "{\"email\":\"" + email + "\",\"password\":\"" + password + "\"}";
                client.PostAsync("http://127.0.0.1:" + service.Port + "/api/accounts/", new StringContent(body)).Wait();
            }
        }

        /// <summary>The telemetry events the service received with this name.</summary>
        protected List<string> Events(string name)
        {
            lock (service.Telemetry) return service.Telemetry.Where(e => e.Contains("\"event\":\"" + name + "\"")).ToList();
        }

        protected static void Wait(float seconds) { ConsoleHost.Wait(seconds); }

        protected void LogIn(string email, string password)
        {
            Do("click LoginButton");
            Do("type Email " + email);
            Do("type Password " + password);
            Do("click LoginButton");
        }

        protected void OpenChapter1()
        {
            Start();
            Do("click StartButton");
            Do("click The Siege of Greywater");
            Wait(2);
        }

        protected void TurnPage()
        {
            Do("drag MiddleSheet 1590 600 10 600");
            Wait(2);
        }

        protected void Choose(string label)
        {
            Do("click ChoiceButton");
            Do("click " + label);
            Wait(2);
        }

        protected void Roll()
        {
            Do("click DiceButton");
            Wait(9);
        }

        /// <summary>Chapter 1 from its first page to the dice test after riding out.</summary>
        protected void ReadToTheDuel()
        {
            OpenChapter1();
            TurnPage();
            TurnPage();
            Choose("Ride out to meet the champion");
            TurnPage();
        }

        protected string Look() { return ConsoleHost.Look(); }

        protected void Do(string command)
        {
            string result = ConsoleHost.Execute(command);
            Assert.True(result == "ok", command + ": " + result);
        }

        /// <summary>Runs the command and returns what it printed on the screen (such as opened links).</summary>
        protected string Printed(string command)
        {
            StringWriter screen = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(screen);
            try { Do(command); }
            finally { Console.SetOut(console); }
            return screen.ToString();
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
