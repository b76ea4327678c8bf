/*
 * Tests a running DynoServer through its network protocol and its command-line words, using the
 * shared DynoServerFixture. Producer and consumer connections run their blocking connect loops on
 * background threads. The tests wait on ManualResetEvents that the onRegister callbacks set, and
 * only then send anything. Non-heartbeat CANDataMessages are gathered in BlockingCollections and
 * taken with timeouts, so a lost frame fails the test instead of hanging it. Stop is called in
 * finally blocks, so the connection threads are told to end even when an assertion fails.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using MiriTor.Connection;
using MiriTor.DynoServer;
using MiriTor.IO;
using Xunit;

namespace Dyno.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another and not in parallel, so this class
    /// and FuelFlowTests never hit the server at the same time.
    /// </summary>
    [Collection("DynoServer")]
    public class DynoServerTests
    {
        private readonly DynoServerFixture fx;

        public DynoServerTests(DynoServerFixture fx) { this.fx = fx; }

        /// <summary>
        /// Every packet goes from the weather station to the PC with data 1234, and only Param
        /// differs: 27 is sent by the producer and 99 by the consumer, so each test can tell which
        /// direction a frame came from.
        /// </summary>
        private static DynoCAN_Packet Packet(byte param)
        {
            var p = new DynoCAN_Packet();
            p.SetId(eDeviceId.WEATHER_STATION, eDeviceId.PC);
            p.Cmd = (DynoCAN_Packet.eCmd)0x0F;
            p.Param = param;
            p.SetDataValue((ushort)1234);
            return p;
        }

        /// <summary>
        /// onRegister is hooked before the thread starts, so the registration reply cannot arrive
        /// before anything is listening for it. The thread is a background thread, so a retry loop
        /// that never ends cannot keep the test process alive.
        /// </summary>
        private static ProducerConnection StartProducer(string serial, ManualResetEvent registered)
        {
            var producer = new ProducerConnection("Test producer", (ushort)eProducerType.WeatherStation, 0, serial);
            producer.onRegister = (status, data) => { if (status == IOStatus.Succeeded) registered.Set(); };
            new Thread(() => producer.ConnectAndRunWithRetries(IPAddress.Loopback, null)) { IsBackground = true }.Start();
            return producer;
        }

        [Fact]
        public void ProducerFramesReachControllerAndControllerFramesReachProducer()
        {
            fx.WaitForServer();
            var producerRegistered = new ManualResetEvent(false);
            var producer = StartProducer("RELAY1", producerRegistered);
            var atProducer = new BlockingCollection<CANDataMessage>();
            // Heartbeats are filtered out, or one could be taken in place of the frame the
            // consumer sends.
            producer.onRecv = (m, d) => { var c = m as CANDataMessage; if (c != null && !c.IsHeartbeat) atProducer.Add(c); };
            try
            {
                Assert.True(producerRegistered.WaitOne(30000));
                // The RegisterProducerMessage is built only to compute the id for this type, index
                // and serial; it is never sent. The next line waits until the server lists a
                // producer with that same id.
                byte[] id = new RegisterProducerMessage((ushort)eProducerType.WeatherStation, 0, Encoding.ASCII.GetBytes("RELAY1")).ProducerId;
                Assert.True(DynoServerFixture.WaitFor(() => DynoServerFixture.Producers().Any(p => p.ID.SequenceEqual(id)), 10));

                var consumer = new ConsumerConnection("Test consumer");
                var consumerRegistered = new ManualResetEvent(false);
                var atConsumer = new BlockingCollection<CANDataMessage>();
                consumer.onRegister = (status, data) => { if (status == IOStatus.Succeeded) consumerRegistered.Set(); };
                consumer.onRecv = (m, d) => { var c = m as CANDataMessage; if (c != null && !c.IsHeartbeat) atConsumer.Add(c); };
                // The consumer connects to the producer id found above in Controller mode, which
                // is what lets its frames travel back to the producer.
                new Thread(() => consumer.ConnectAndRun(IPAddress.Loopback, id, eConnectMode.Controller, null)) { IsBackground = true }.Start();
                try
                {
                    Assert.True(consumerRegistered.WaitOne(15000), "consumer registration failed");

                    // Sending Packet(27) from the producer and Packet(99) from the consumer tests
                    // both directions through the server.
                    producer.Send(Packet(27));
                    CANDataMessage got;
                    Assert.True(atConsumer.TryTake(out got, 5000));
                    Assert.Equal(27, got.PacketParam);
                    Assert.Equal(1234, got.PacketData());

                    consumer.Send(Packet(99));
                    Assert.True(atProducer.TryTake(out got, 5000));
                    Assert.Equal(99, got.PacketParam);
                }
                finally { consumer.Stop(); }
            }
            finally { producer.Stop(); }
        }

        [Fact]
        public void ServerStatusCountsRegisteredProducer()
        {
            fx.WaitForServer();
            var registered = new ManualResetEvent(false);
            var producer = StartProducer("STATUS1", registered);
            try
            {
                Assert.True(registered.WaitOne(30000));
                // The server may count the producer just after answering its registration.
                Assert.True(DynoServerFixture.WaitFor(() =>
                {
                    // The reply is parsed from offset 2, so its first two bytes are skipped; a
                    // reply that does not validate counts as not yet, and WaitFor asks again.
                    byte[] reply = DynoServerFixture.Request(new ServerStatusRequestMessage());
                    return ServerStatusReplyMessage.IsValid(reply, 2, reply.Length - 2)
                        && new ServerStatusReplyMessage(reply, 2, reply.Length - 2).ProducerCount >= 1;
                }, 10));
            }
            finally { producer.Stop(); }
        }

        [Fact]
        public void RequestThatArrivesInPiecesIsAnswered()
        {
            fx.WaitForServer();
            // Passing true makes the fixture send the request in pieces, so the server has to keep
            // the partial bytes until the whole frame arrives.
            byte[] reply = DynoServerFixture.Request(new ServerStatusRequestMessage(), true);
            Assert.True(ServerStatusReplyMessage.IsValid(reply, 2, reply.Length - 2));
        }

        [Fact]
        public void TorpedoMakesServerStandDownAndComeBack()
        {
            fx.WaitForServer();
            // The torpedo is aimed at the loopback address, which is where this server listens.
            Assert.Contains("torpedo sent to: 127.0.0.1", fx.Run("torpedo", "127.0.0.1"));

            // The report must show Torpedoed, then discovery must stop answering, then the report
            // must show Enabled again, in that order. The last wait allows 40 s for the server to
            // come back.
            Assert.True(DynoServerFixture.WaitFor(() => fx.Report().Contains("= DynoServer_Torpedoed"), 10));
            Assert.True(DynoServerFixture.WaitFor(() => !DynoServerFixture.Discovered(), 10));
            Assert.True(DynoServerFixture.WaitFor(() => fx.Report().Contains("= DynoServer_Enabled"), 40));
            // Waiting here leaves the server up for the next test in the collection.
            fx.WaitForServer();
        }

        [Fact]
        public void CommandWordsAnswerWithoutServiceManager()
        {
            // These words need no running server. Start and end report that the service is not
            // installed, because no service manager has it.
            Assert.Contains("torpedo <address>", fx.Run("help"));
            Assert.Contains("Local IP Address = 127.0.0.1", fx.Run("netstat"));
            Assert.Contains("Service DynoServer is not installed", fx.Run("start"));
            Assert.Contains("Service DynoServer is not installed", fx.Run("end"));
        }
    }
}
