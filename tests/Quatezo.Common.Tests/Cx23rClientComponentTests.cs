/*
 * Drives the client component against the shared device server. The tests check the role
 * permissions for each user, the order of status changes, the event state being filled and then
 * emptied, and a wrong password. Each test installs a context that runs posted callbacks inline on
 * the posting thread, so no loop needs pumping. The tests poll with WaitFor for the results.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Quatezo.Common.IO.CX23R;
using Quatezo.Common.UI.Components;
using Xunit;

namespace Quatezo.Common.Tests
{
    /// <summary>
    /// Joins the device collection, so this class shares one running device with the other classes
    /// marked with it, and xUnit runs those classes one at a time.
    /// </summary>
    [Collection("device")]
    public class Cx23rClientComponentTests
    {
        private readonly Cx23rDevice _device;

        public Cx23rClientComponentTests(Cx23rDevice device)
        {
            _device = device;
        }

        /// <summary>
        /// Runs each posted callback at once, one at a time, in the order posted.
        /// </summary>
        private class InlineContext : SynchronizationContext
        {
            /// <summary>
            /// The lock keeps callbacks posted from different threads from overlapping, so handlers
            /// run one at a time even though they run on the posting threads.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                lock (this)
                    d(state);
            }
        }

        private static Cx23rClientComponent NewComponent()
        {
            SynchronizationContext.SetSynchronizationContext(new InlineContext());
            return new Cx23rClientComponent(new Container());
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls for at most 10 seconds and fails the test if the condition never holds.
            Assert.True(SpinWait.SpinUntil(condition, 10000));
        }

        [Theory]
        [InlineData("ann", "all", true, true, true)]
        [InlineData("bob", "view", true, false, false)]
        [InlineData("cid", "download", true, true, false)]
        [InlineData("dee", "delete", true, false, true)]
        public void SessionGivesRolePermissions(string user, string permission, bool view, bool download, bool delete)
        {
            var component = NewComponent();
            component.Connect("localhost", _device.Port, false, user, user + "-pw");
            WaitFor(() => component.Status == Cx23rClientComponentStatus.Connected);

            // Each user's role in the sample users.json sets sie_data_files. For example, cid with
            // "download" can view and download but not delete.
            Assert.Equal(permission, component.Session.Role.Permissions["sie_data_files"]);
            Assert.Equal(view, component.CanViewFiles);
            Assert.Equal(download, component.CanDownloadFiles);
            Assert.Equal(delete, component.CanDeleteFiles);
            component.Disconnect();
            WaitFor(() => component.Status == Cx23rClientComponentStatus.Disconnected);
        }

        [Fact]
        public void ConnectFillsStateAndDisconnectEmptiesIt()
        {
            var component = NewComponent();
            var statuses = new List<Cx23rClientComponentStatus>();
            // The assertion at the end needs exactly Connecting, Connected and Disconnected, so a
            // repeated or missing status change fails the test.
            component.StatusChanged += (sender, e) => statuses.Add(component.Status);

            component.Connect("localhost", _device.Port, false, "ann", "ann-pw");
            WaitFor(() => component.State["sie_files"] != null);
            Assert.Contains("run1.sie", component.State["sie_files"].Data.ToObject<string[]>());

            component.Disconnect();
            WaitFor(() => component.Status == Cx23rClientComponentStatus.Disconnected);
            // Disconnecting resets the state, so the indexer gives null for an event it held
            // before.
            Assert.Null(component.State["sie_files"]);
            Assert.Equal(new[]
            {
                Cx23rClientComponentStatus.Connecting,
                Cx23rClientComponentStatus.Connected,
                Cx23rClientComponentStatus.Disconnected
            }, statuses.ToArray());
        }

        [Fact]
        public void WrongPasswordFaultsConnectAndEndsDisconnected()
        {
            var component = NewComponent();

            // Wait wraps the task's fault in an AggregateException, and its inner exception is the
            // device's refusal.
            var error = Assert.Throws<AggregateException>(
                () => component.Connect("localhost", _device.Port, false, "ann", "wrong").Wait());

            Assert.IsType<Cx23rException>(error.InnerException);
            // Even a failed connect must leave the component Disconnected. Polling lets that
            // change arrive after the task has faulted.
            WaitFor(() => component.Status == Cx23rClientComponentStatus.Disconnected);
        }
    }
}
