using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Android.Runtime;
using Hermes.Droid;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Hermes.Tests.AppCollectionLast", "Hermes.Tests")]

namespace Hermes.Tests
{
    /// <summary>
    /// The app's collections run last: once started, the app keeps its clients running in the
    /// process and would share the settings with the tests of the clients. Its history tests come
    /// after the others, which read the chat from its first start.
    /// </summary>
    public class AppCollectionLast : ITestCollectionOrderer
    {
        public System.Collections.Generic.IEnumerable<Xunit.Abstractions.ITestCollection> OrderTestCollections(System.Collections.Generic.IEnumerable<Xunit.Abstractions.ITestCollection> collections) =>
            System.Linq.Enumerable.OrderBy(collections, c => c.DisplayName == "App" ? 1 : c.DisplayName == "App history" ? 2 : 0);
    }

    /// <summary>Runs a class's tests in the order of their names.</summary>
    public class ByName : Xunit.Sdk.ITestCaseOrderer
    {
        public System.Collections.Generic.IEnumerable<T> OrderTestCases<T>(System.Collections.Generic.IEnumerable<T> testCases) where T : Xunit.Abstractions.ITestCase =>
            System.Linq.Enumerable.OrderBy(testCases, t => t.TestMethod.Method.Name, StringComparer.Ordinal);
    }

    /// <summary>
    /// Before any test: a home folder of its own, the stand-in server on a free loopback port, the
    /// settings that point the app at it, and the application created as Android would.
    /// </summary>
    static class TestEnvironment
    {
        public static int Port { get; private set; }
        public static string ServerAddress => $"http://127.0.0.1:{Port}";

        [ModuleInitializer]
        internal static void Init()
        {
            var home = Path.Combine(Path.GetTempPath(), "hermes-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);

            Port = FreePort();
            Environment.SetEnvironmentVariable("HERMES_SERVER_ADDRESS", ServerAddress);
            Environment.SetEnvironmentVariable("HERMES_WS_SERVER_ADDRESS", $"ws://127.0.0.1:{Port}/ws");
            Environment.SetEnvironmentVariable("HERMES_FACEBOOK_GRAPH_API", ServerAddress + "/graph");
            Environment.SetEnvironmentVariable("HERMES_TWITTER_API_ROOT", ServerAddress + "/twitter");
            StartServer();

            var application = new MainApplication(IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
            application.OnCreate();
            MainActivity.InitGlobals(application);
        }

        static Microsoft.AspNetCore.Builder.WebApplication server;

        /// <summary>A new stand-in server on Port, with empty state.</summary>
        public static void StartServer()
        {
            server = Hermes.Server.HermesServer.Build(Port);
            server.StartAsync().GetAwaiter().GetResult();
        }

        public static void StopServer()
        {
            server.StopAsync().GetAwaiter().GetResult();
            server.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Adds the topic to the signed-in user's interests, through the app's own client.</summary>
        public static void Train(string topic)
        {
            var client = new Hermes.Forms.HermesClient(Hermes.Forms.HConstants.HermesServerAddress);
            Next<Hermes.Forms.HermesTrainResponse>(h => client.TrainByInterestSuccess += (i, t, s, r) => h(r), () => client.TrainByInterest(string.Empty, topic, true)).Wait();
        }

        /// <summary>Runs the action and waits for the value that the subscribed event hands over.</summary>
        public static async Task<T> Next<T>(Action<Action<T>> subscribe, Func<Task> act, int timeoutSeconds = 15)
        {
            var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            subscribe(value => result.TrySetResult(value));
            var running = act();
            return await result.Task.WaitAsync(TimeSpan.FromSeconds(timeoutSeconds));
        }
    }
}
