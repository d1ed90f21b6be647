namespace NoahWebIntegrationGUIStart.Tests
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Dispatcher;
    using System.Threading;
    using log4net.Appender;
    using log4net.Config;
    using log4net.Core;
    using Privevex.Noah.NoahAPI;
    using Privevex.Noah.NoahWebIntegrationGUIStart;
    using Xunit;

    /// <summary>
    /// Calls the service class the way WCF would, against a Noah server stand-in of its own for each test.
    /// </summary>
    public class NoahWSIGUIStartTests : IDisposable
    {
        /// <summary>
        /// These are the GUIDs of two patients in the test data, used where an operation takes or
        /// returns a patient GUID.
        /// </summary>
        private const string Mia = "11111111-2222-4333-8444-555555555555";
        private const string Ole = "66666666-7777-4888-9999-aaaaaaaaaaaa";
        /// <summary>
        /// GetTempFileName creates an empty file with a unique name, which the constructor
        /// overwrites with the test data. The unique path is what gives each test its own server
        /// state.
        /// </summary>
        private readonly string _data = Path.GetTempFileName();
        private readonly NoahWSIGUIStart _service = new NoahWSIGUIStart();

        public NoahWSIGUIStartTests()
        {
            File.Copy("noah-test-data.xml", _data, true);
            Environment.SetEnvironmentVariable("NOAH_DATA", _data);
        }

        public void Dispose()
        {
            _service.Dispose();
            File.Delete(_data);
            Environment.SetEnvironmentVariable("NOAH_DATA", null);
        }

        /// <summary>
        /// Runs an operation inside an OperationContext whose incoming message comes from <paramref name="caller"/>.
        /// </summary>
        private static T Call<T>(Func<T> operation, string caller = "127.0.0.1")
        {
            // No message is sent through this channel. It only gives the OperationContext the
            // channel it needs in order to be created.
            var factory = new ChannelFactory<INoahWSIGUIStart>(new BasicHttpBinding(), "http://localhost:9090/");
            var context = new OperationContext((IContextChannel)factory.CreateChannel());
            var message = Message.CreateMessage(MessageVersion.None, "call");
            // This property carries the caller's address, and the port is arbitrary. Tests pass an
            // outside address here to see the service refuse.
            message.Properties[RemoteEndpointMessageProperty.Name] = new RemoteEndpointMessageProperty(caller, 50000);
            // IncomingMessage is set through reflection, with non-public flags included, because
            // the context has no real incoming message of its own.
            typeof(OperationContext).GetProperty("IncomingMessage", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .SetValue(context, message);
            // While the scope lasts, this context is OperationContext.Current, which is where the
            // operation finds the message and its caller.
            using (new OperationContextScope(context))
            {
                return operation();
            }
        }

        [Fact]
        public void GetPatientByFirstLastNameGivesThatPatientsBespids()
        {
            var found = Call(() => _service.GetPatientByFirstLastName("Mia", "Dahl"));
            Assert.Equal(new[] { "Mia", "Dahl" }, new[] { found.Firstname, found.Lastname });
            Assert.Equal(new[] { "B-70", "B-71" }, found.Bespids);
            // A name that matches no patient gives an empty array, not null. Null is what a
            // refused caller or an unreachable server gives.
            Assert.Empty(Call(() => _service.GetPatientByFirstLastName("Mia", "Berg")).Bespids);
        }

        [Fact]
        public void SetPatientByBESPIDGivesThePatientsId()
        {
            var patient = Call(() => _service.SetPatientByBESPID("B-80"));
            Assert.Equal(8, patient.ID);
            Assert.Equal("B-80", patient.BackEndSystemPatientId);
            Assert.Equal(-1, Call(() => _service.SetPatientByBESPID("B-99")).ID);
        }

        [Fact]
        public void SetPatientByBESPIDAandStartsGUIOpensNoahOnlyForAKnownPatient()
        {
            Assert.Equal(-1, Call(() => _service.SetPatientByBESPIDAandStartsGUI("B-99")).ID);
            Assert.False(NoahAPI.IsNoahRunning());
            // B-71 is Mia's second BESPID, so either of her BESPIDs finds her, and her id is 7.
            Assert.Equal(7, Call(() => _service.SetPatientByBESPIDAandStartsGUI("B-71")).ID);
            Assert.True(NoahAPI.IsNoahRunning());
        }

        [Fact]
        public void StartsGUIOpensNoah()
        {
            // No patient has been set, so this shows the window opens without a current patient.
            Assert.True(Call(() => _service.StartsGUI()).IsStarted);
            Assert.True(NoahAPI.IsNoahRunning());
        }

        [Fact]
        public void SetPatientByPatientGUIDAndStartsGUISetsAKnownPatientAndOpensNoah()
        {
            // An unknown but well-formed GUID leaves the result's GUID null and Noah closed.
            Assert.Null(Call(() => _service.SetPatientByPatientGUIDAndStartsGUI(Guid.NewGuid().ToString())).PatientGuid);
            Assert.False(NoahAPI.IsNoahRunning());
            Assert.Equal(new Guid(Ole), Call(() => _service.SetPatientByPatientGUIDAndStartsGUI(Ole)).PatientGuid);
            Assert.True(NoahAPI.IsNoahRunning());
            Assert.Equal(new Guid(Ole), Call(() => _service.GetCurrentPatientID()).PatientGuid);
            // The service does not catch a malformed GUID: the FormatException reaches the caller.
            Assert.Throws<FormatException>(() => Call(() => _service.SetPatientByPatientGUIDAndStartsGUI("not-a-guid")));
        }

        [Fact]
        public void GetAppInstanceIDGivesTheInstallationGuid()
        {
            // This is the installationGuid attribute of the test data's root element.
            Assert.Equal("c2d4e6f8-1a3b-4c5d-8e7f-90a1b2c3d4e5", Call(() => _service.GetAppInstanceID()).AppInstanceId);
        }

        [Fact]
        public void GetCurrentPatientIDGivesThePatientSetLast()
        {
            Assert.Null(Call(() => _service.GetCurrentPatientID()).PatientGuid);
            Call(() => _service.SetPatientByBESPID("B-80"));
            Call(() => _service.SetPatientByBESPID("B-70"));
            // B-70 belongs to Mia and is set after B-80, so the later call wins.
            Assert.Equal(new Guid(Mia), Call(() => _service.GetCurrentPatientID()).PatientGuid);
        }

        [Fact]
        public void CallersFromOtherMachinesAreRefused()
        {
            const string outside = "192.0.2.10";
            Assert.Null(Call(() => _service.GetPatientByFirstLastName("Mia", "Dahl"), outside).Bespids);
            // A refused call gives ID 0, unlike the -1 of an unknown patient, so the two cases can
            // be told apart.
            Assert.Equal(0, Call(() => _service.SetPatientByBESPID("B-70"), outside).ID);
            Assert.Equal(0, Call(() => _service.SetPatientByBESPIDAandStartsGUI("B-70"), outside).ID);
            Assert.False(Call(() => _service.StartsGUI(), outside).IsStarted);
            // Assert.Throws matches the exact type, so this operation refuses by throwing a plain
            // Exception rather than returning an empty result.
            Assert.Throws<Exception>(() => Call(() => _service.SetPatientByPatientGUIDAndStartsGUI(Mia), outside));
            Assert.Equal("", Call(() => _service.GetAppInstanceID(), outside).AppInstanceId);
            Assert.Null(Call(() => _service.GetCurrentPatientID(), outside).PatientGuid);
            Assert.False(NoahAPI.IsNoahRunning());
        }

        [Fact]
        public void WithoutTheNoahServerTheOperationsGiveEmptyResults()
        {
            // A memory appender on the root logger captures what the service logs through the
            // shared logger.
            var logged = new MemoryAppender();
            BasicConfigurator.Configure(logged);
            Environment.SetEnvironmentVariable("NOAH_DATA", _data + ".missing");
            Assert.Null(Call(() => _service.GetPatientByFirstLastName("Mia", "Dahl")).Bespids);
            Assert.Null(Call(() => _service.SetPatientByBESPID("B-70")).BackEndSystemPatientId);
            Assert.Null(Call(() => _service.SetPatientByBESPIDAandStartsGUI("B-70")).BackEndSystemPatientId);
            Assert.False(Call(() => _service.StartsGUI()).IsStarted);
            // Here the GUID operation returns an empty result instead of throwing, unlike the
            // refused caller.
            Assert.Null(Call(() => _service.SetPatientByPatientGUIDAndStartsGUI(Mia)).PatientGuid);
            Assert.Equal("", Call(() => _service.GetAppInstanceID()).AppInstanceId);
            Assert.Null(Call(() => _service.GetCurrentPatientID()).PatientGuid);
            // The connection failure is logged at error level under the connecting method's name.
            Assert.Contains(logged.GetEvents(), e => e.Level == Level.Error && e.RenderedMessage.StartsWith("NoahWSIGUIStart.GetNoahClientConnection"));
        }

        [Fact]
        public void TheNoahConnectionIsDroppedWhenItsTimerRunsOut()
        {
            // StartsGUI opens the Noah connection, so the client exists and the timer is set.
            Call(() => _service.StartsGUI());
            var field = (Func<string, object>)(name => typeof(NoahWSIGUIStart).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_service));
            // Private fields are read by name, so renaming _Timer or _NoahClient breaks this test.
            var timer = (System.Timers.Timer)field("_Timer");
            Assert.Equal(2 * 60 * 1000, timer.Interval);
            Assert.NotNull(field("_NoahClient"));
            // A 1 ms interval makes the timer fire almost at once instead of after two minutes.
            timer.Interval = 1;
            // The timer's handler runs on another thread. Polling up to 100 times at 50 ms gives
            // it about five seconds to drop the client.
            for (var i = 0; i < 100 && field("_NoahClient") != null; i++)
            {
                Thread.Sleep(50);
            }
            Assert.Null(field("_NoahClient"));
        }

        [Fact]
        public void EnableCorsBehaviorPutsItsHeadersOnTheReply()
        {
            var dispatcher = new EndpointDispatcher(new EndpointAddress("http://localhost:9090/"), "INoahWSIGUIStart", "http://tempuri.org/");
            // Null is passed for the endpoint, and the behavior accepts it. It adds its message
            // inspector to the dispatcher's runtime.
            new EnableCorsBehavior().ApplyDispatchBehavior(null, dispatcher);
            var reply = Message.CreateMessage(MessageVersion.None, "reply");
            // The inspector writes into the HTTP response property already on the reply, so the
            // test attaches one to read the headers from.
            var http = new HttpResponseMessageProperty();
            reply.Properties[HttpResponseMessageProperty.Name] = http;
            foreach (var inspector in dispatcher.DispatchRuntime.MessageInspectors)
            {
                inspector.BeforeSendReply(ref reply, null);
            }
            Assert.Equal("*", http.Headers["Access-Control-Allow-Origin"]);
            Assert.Equal("GET,OPTIONS", http.Headers["Access-Control-Allow-Methods"]);
            Assert.Equal("Content-Type", http.Headers["Access-Control-Allow-Headers"]);
        }
    }
}
