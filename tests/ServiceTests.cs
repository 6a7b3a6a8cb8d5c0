/*
 * Checks the shared running service through the DeviceCommunicator singleton, the fake terminal
 * socket and the event log. It covers the settings read at start, which terminals get connected,
 * which records RTLogRead raises, reconnection after the terminal hangs up, and the clock reply to
 * a record from another hour.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace RVServerService.Tests
{
    [Collection("Service")]
    public class ServiceTests
    {
        private readonly ServiceFixture service;

        public ServiceTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void StartReadsSettingsAndStopLogs()
        {
            // This is the fixture's IP line once trimmed, with empty and repeated entries dropped.
            Assert.Equal(new[] { service.TerminalAddress, service.DeadAddress }, DeviceCommunicator.Instance.IpAddresses);
            Assert.Equal("127.0.0.1", DeviceCommunicator.Instance.dbServer);
            // Each message is expected exactly once, because OnStart runs only once for the whole
            // collection.
            Assert.Equal(1, ServiceFixture.LogEntries("Server running on http://*:8080"));
            Assert.Equal(1, ServiceFixture.LogEntries("IP Added : " + service.TerminalAddress));
            Assert.Equal(1, ServiceFixture.LogEntries("RV Server service started!"));

            service.Call("OnStop");
            // The stop message is polled for rather than read right after OnStop.
            Assert.True(ServiceFixture.Eventually(() => ServiceFixture.LogEntries("RV Server service stopped!") == 1));
        }

        [Fact]
        public void ConnectsEveryTerminalThatAnswers()
        {
            Assert.True(ServiceFixture.Eventually(() => DeviceCommunicator.Instance.IsConnected(service.TerminalAddress)));
            Assert.True(ServiceFixture.Eventually(() => ServiceFixture.LogEntries("Unable to connect to " + service.DeadAddress) > 0));
            // Nothing listens at DeadAddress, so it never becomes connected.
            Assert.False(DeviceCommunicator.Instance.IsConnected(service.DeadAddress));
        }

        [Fact]
        public void PollingRaisesRecordsOfEmployeesOnly()
        {
            var read = new List<string[]>();
            // The record arrives as the sender, a string array of its fields.
            DataRead handler = (sender, e) => { lock (read) read.Add((string[])sender); };
            DeviceCommunicator.Instance.RTLogRead += handler;
            try
            {
                DateTime at = ServiceFixture.Now(DateTime.Today);
                service.Send(ServiceFixture.Record(at, 0, 0));
                // Employee 0 goes first, and Assert.Single below shows that only this second
                // record is raised.
                service.Send(ServiceFixture.Record(at, 999001, 1));
                Assert.True(ServiceFixture.Eventually(() => { lock (read) return read.Count > 0; }));
                string[] record = read[0];
                // Only the first six fields are compared, so the trailing field is not checked.
                Assert.Equal(new[] { at.ToString("yyyy-MM-dd HH:mm:ss"), "999001", "0", "1", "0", "1" }, new ArraySegment<string>(record, 0, 6));
                Assert.Single(read);
            }
            finally
            {
                DeviceCommunicator.Instance.RTLogRead -= handler;
            }
        }

        [Fact]
        public void ReconnectsWhenTheTerminalCloses()
        {
            var closed = service.Peer;
            // Shutting down the send side tells the service the terminal has closed, while this
            // end can still read.
            closed.Client.Shutdown(System.Net.Sockets.SocketShutdown.Send);
            // The service releases its end of the old connection: the read ends instead of timing out.
            var stream = closed.GetStream();
            while (stream.Read(new byte[256], 0, 256) > 0) { }
            closed.Close();
            // Peer changes once the service connects again and the accept thread stores the new
            // client.
            Assert.True(ServiceFixture.Eventually(() => service.Peer != closed));
            Assert.True(ServiceFixture.Eventually(() => ServiceFixture.LogEntries("Disconnected from : " + service.TerminalAddress) > 0));
            Assert.True(ServiceFixture.Eventually(() => DeviceCommunicator.Instance.IsConnected(service.TerminalAddress)));
        }

        [Fact]
        public void RecordFromAnotherHourSetsTheTerminalClock()
        {
            // One hour back gives a record from another hour, which the service answers with
            // DateTime= followed by its clock as a number.
            DateTime other = ServiceFixture.Now(DateTime.Today).AddHours(-1);
            service.Send(ServiceFixture.Record(other, 999002, 0));
            string line = service.Receive();
            Assert.StartsWith("DateTime=", line);
            DateTime clock = DataManager.ConvertDateTimeFromRtLog(double.Parse(line.Substring("DateTime=".Length)));
            // The decoded clock must be at most 10 s behind now.
            Assert.InRange((DateTime.Now - clock).TotalSeconds, 0, 10);
        }
    }
}
