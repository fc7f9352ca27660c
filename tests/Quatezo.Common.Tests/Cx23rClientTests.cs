/*
 * Tests each client request against the running device server. The requests covered are sign-in
 * and its key, the session role, file deletion, download by name and by path, the server-sent
 * stream of file-name events, and the framed test data over a web socket. Tests that change the
 * device folder write their own x*.sie files, so the sample run1.sie and run2.sie stay in place
 * for the read checks. The last test checks that a blocked ReadEvent ends when its token is
 * cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Quatezo.Common.IO.CX23R;
using Quatezo.Common.IO.SeldavikStream;
using Xunit;

namespace Quatezo.Common.Tests
{
    [Collection("device")]
    public class Cx23rClientTests
    {
        private readonly Cx23rDevice _device;

        public Cx23rClientTests(Cx23rDevice device)
        {
            _device = device;
        }

        /// <summary>
        /// The device server sends only sie_files events, whose data is a JSON array of .sie file
        /// names in sorted order.
        /// </summary>
        private string[] SieFiles(Cx23rEvent e)
        {
            Assert.Equal("sie_files", e.EventName);
            return e.Data.ToObject<string[]>();
        }

        [Fact]
        public void LoginStoresKeyAndRefusesWrongPassword()
        {
            var client = _device.Client();
            var changed = new List<string>();
            client.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            client.Login("ann", "ann-pw");

            Assert.NotNull(client.AuthorizationKey);
            // Login must raise PropertyChanged once, for AuthorizationKey alone.
            Assert.Equal(new[] { "AuthorizationKey" }, changed);
            Assert.NotNull(client.GetSessionInfo(CancellationToken.None).Role);
            // A fresh client is used so the stored key of the first one plays no part. The device
            // answers the wrong password with 403, and the test expects Cx23rException.
            Assert.Throws<Cx23rException>(() => _device.Client().Login("ann", "wrong"));
        }

        [Fact]
        public void DeleteFilesRemovesThemAndRefusesMissingOnes()
        {
            // dee's role has the delete permission.
            var client = _device.SignedIn("dee");
            var names = new[] { "x1.sie", "x2.sie" };
            foreach (string name in names)
                File.WriteAllText(Path.Combine(_device.Folder, name), name);

            client.DeleteFiles(names);

            Assert.DoesNotContain(names, name => File.Exists(Path.Combine(_device.Folder, name)));
            // x1.sie is already gone, so the device answers file_not_found, which must come out as
            // Cx23rException.
            Assert.Throws<Cx23rException>(() => client.DeleteFiles(new[] { "x1.sie" }));
        }

        [Fact]
        public void OpenSieFileStreamGivesFileByNameAndByUrl()
        {
            var client = _device.SignedIn("cid");
            byte[] expected = File.ReadAllBytes(Path.Combine(_device.Folder, "run2.sie"));
            long? length;

            // The same file is fetched in two ways: by its name, and by a /api/test/{test} path to
            // which the device appends .sie.
            foreach (var stream in new[]
            {
                client.OpenSieFileStream("run2.sie", out length),
                client.OpenSieFileStream("/api/test/run2", null, out length)
            })
            using (stream)
            {
                var bytes = new MemoryStream();
                stream.CopyTo(bytes);
                Assert.Equal(expected, bytes.ToArray());
                Assert.Equal(expected.Length, length);
            }
        }

        [Fact]
        public void EventStreamListsFilesAndFollowsDeletes()
        {
            var client = _device.SignedIn("ann");
            File.WriteAllText(Path.Combine(_device.Folder, "x3.sie"), "x3");

            using (var reader = client.OpenEventStream())
            {
                // The first event lists the folder as it is when the stream opens, so it includes
                // x3.sie.
                Assert.Contains("x3.sie", SieFiles(reader.ReadEvent()));
                client.DeleteFiles(new[] { "x3.sie" });
                // The device checks the folder every 500 ms and sends an event only when the list
                // changes, so the next event read is the one after the delete.
                Assert.DoesNotContain("x3.sie", SieFiles(reader.ReadEvent()));
            }
        }

        [Fact]
        public void TestDataStreamSendsFirstFileAndNeedsSignIn()
        {
            var data = new MemoryStream();
            using (var reader = _device.SignedIn("bob").OpenTestDataStream())
            {
                var metadata = reader.ReadFrame();
                Assert.Equal(SeldavikStreamFrameType.Metadata, metadata.Type);
                Assert.Equal("run1.sie", Encoding.UTF8.GetString(metadata.Data));
                // At the end of the data, WebSocketStream's Read returns 0 and BinaryReader throws
                // EndOfStreamException, which ends the loop.
                try
                {
                    while (true)
                    {
                        var frame = reader.ReadFrame();
                        Assert.Equal(SeldavikStreamFrameType.Data, frame.Type);
                        data.Write(frame.Data, 0, frame.Data.Length);
                    }
                }
                catch (EndOfStreamException)
                {
                }
            }

            Assert.Equal(File.ReadAllBytes(Path.Combine(_device.Folder, "run1.sie")), data.ToArray());
            // Without sign-in the device refuses the web socket upgrade with 401, and connecting
            // then throws a WebSocketException.
            Assert.ThrowsAny<WebSocketException>(() => _device.Client().OpenTestDataStream());
        }

        [Fact]
        public void CancellingAWaitingReadEventThrowsOperationCanceled()
        {
            using (var reader = _device.SignedIn("ann").OpenEventStream())
            {
                // The first event arrives at once. After it the folder stays the same, so the next
                // read blocks until the 500 ms token cancels it.
                reader.ReadEvent();
                var token = new CancellationTokenSource(500).Token;
                // Task.Wait wraps the OperationCanceledException from ReadEvent. If the read never
                // ends, Wait returns false after 10 seconds and the assertion fails.
                var error = Assert.Throws<AggregateException>(() => Task.Run(() => reader.ReadEvent(token)).Wait(10000));
                Assert.IsType<OperationCanceledException>(error.InnerException);
            }
        }
    }
}
