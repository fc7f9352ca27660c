/*
 * Builds and runs the device server once for all test classes in the device collection, then
 * removes it at the end. The server runs on a free loopback port and works in a temporary copy of
 * the project's data folder. The constructor copies the data, picks the port, builds the project
 * with dotnet and starts it. It then waits up to 60 seconds for the port to accept connections.
 * Client and SignedIn give clients bound to that port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Quatezo.Common.IO.CX23R;
using Xunit;

namespace Quatezo.Common.Tests
{
    /// <summary>
    /// Runs the device stand-in of stubs/ on a copy of its sample folder, for the whole test run.
    /// </summary>
    public sealed class Cx23rDevice : IDisposable
    {
        private readonly Process _process;

        public Cx23rDevice()
        {
            string project = Path.GetFullPath(Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/Cx23rDevice"));
            // A fresh temporary folder lets tests add and delete .sie files without changing the
            // project's data.
            Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Folder);
            foreach (string file in Directory.GetFiles(Path.Combine(project, "data")))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));

            // Port 0 makes the system choose a free port. It is read and released so that the
            // server can listen on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();

            // The build must finish before the server starts, so the dll exists.
            Dotnet(String.Format("build \"{0}\" -o \"{1}\"", project, Path.Combine(Folder, "bin"))).WaitForExit();
            _process = Dotnet(String.Format("\"{0}\" {1} \"{2}\"", Path.Combine(Folder, "bin", "Cx23rDevice.dll"), Port, Folder));
            Assert.True(SpinWait.SpinUntil(Listening, 60000), "The device stand-in did not start");
        }

        public string Folder { get; private set; }

        public int Port { get; private set; }

        public Cx23rClient Client()
        {
            return new Cx23rClient("localhost", Port, false);
        }

        /// <summary>
        /// A client signed in as a user of the sample users.json, whose password is name + "-pw".
        /// </summary>
        public Cx23rClient SignedIn(string user)
        {
            var client = Client();
            client.Login(user, user + "-pw");
            return client;
        }

        public void Dispose()
        {
            // Killing the server releases the folder, so the recursive delete can remove it along
            // with the built files.
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(Folder, true);
        }

        private static Process Dotnet(string arguments)
        {
            return Process.Start(new ProcessStartInfo("dotnet", arguments) { UseShellExecute = false });
        }

        private bool Listening()
        {
            try
            {
                // Connecting succeeds only once the server listens. After each failed try the
                // thread sleeps 200 ms before SpinUntil asks again.
                new TcpClient("localhost", Port).Close();
                return true;
            }
            catch (SocketException)
            {
                Thread.Sleep(200);
                return false;
            }
        }
    }

    /// <summary>
    /// Binds the fixture to the "device" collection, so one instance is built before the first
    /// class in the collection and disposed after the last one.
    /// </summary>
    [CollectionDefinition("device")]
    public class DeviceCollection : ICollectionFixture<Cx23rDevice>
    {
    }
}
