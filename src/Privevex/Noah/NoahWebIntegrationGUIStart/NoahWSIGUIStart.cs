/*
 * Exposes a WCF service that lets a caller on the same machine read Noah's installation id and
 * current patient, look up or select patients, and open the Noah GUI. The service runs as a single
 * instance, so every call shares one Noah client and one timer, and Locker serializes access to
 * them. Each public operation first checks that the caller is local. The patient and GUI
 * operations then get a connected client, mostly through GetNoahClientConnection, which also arms
 * a two-minute one-shot timer whose expiry disconnects the client. Failures are logged and
 * answered with a default result, except in the GUID operation, which rethrows.
 */
namespace Privevex.Noah.NoahWebIntegrationGUIStart
{
    using PRIVEVEX.Noah.CommonUtil;
    using Privevex.Noah.NoahAPI;
    using NoahAPI = Privevex.Noah.NoahAPI;
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Timers;
    using log4net;
    using static log4net.l;
    using Privevex.Noah.NoahDataInterfaces;

    /// <summary>
    /// Allows incoming WCF requests to open Noah
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class NoahWSIGUIStart : INoahWSIGUIStart, IDisposable
    {
        /// <summary>
        /// Guards _NoahClient and _Timer against concurrent requests and the timer thread. Monitor
        /// locks are reentrant, so methods that already hold it can call GetNoahClientConnection
        /// and Disconnect, which lock it again.
        /// </summary>
        private object Locker = new object();
        /// <summary>
        /// The connected Noah client shared by all operations. It is null when disconnected, and
        /// Disconnect sets it back to null.
        /// </summary>
        private NoahAPI.NoahAPI _NoahClient;
        /// <summary>
        /// A one-shot timer, re-created on each new connection, whose expiry disconnects the
        /// client.
        /// </summary>
        private System.Timers.Timer _Timer;

        /// <summary>
        /// Returns the current appInstance id
        /// </summary>
        /// <returns></returns>
        public AppInstanceResult GetAppInstanceID()
        {
            // Stays empty if the caller is rejected or reading the setting fails, so callers get
            // an empty id rather than a fault.
            var appInstanceId = string.Empty;
            try
            {

                log.DebugFormat("NoahWSIGUIStart.GetAppInstanceID: Enter");

                // This exception is caught just below, so a rejected caller only receives the
                // empty default.
                if (!GetIpAdd())
                {
                    throw new Exception("Outside calls to this service is not allowed");
                }

                appInstanceId = NoahSettings.NoahInstallationGuid;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("NoahWSIGUIStart.GetAppInstanceID: Exception caught: {0}", ex);
            }

            return new AppInstanceResult { AppInstanceId = appInstanceId };
        }

        /// <summary>
        /// Returns the current patient guid
        /// </summary>
        /// <returns>Current success/fail status</returns>
        public CurrentPatientResult GetCurrentPatientID()
        {
            Guid? patientGuid = null;
            try
            {

                log.DebugFormat("NoahWSIGUIStart.GetCurrentPatientID: Enter");

                if (!GetIpAdd())
                {
                    throw new Exception("Outside calls to this service is not allowed");
                }


                lock (Locker)
                {
                    // Noah must report a connection and a client must connect; otherwise
                    // PatientGuid stays null.
                    if (NoahAPI.NoahAPI.IsNoahConnected() && GetNoahClientConnection())
                    {
                        patientGuid = _NoahClient.GetCurrentPatientID();
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("NoahWSIGUIStart.GetCurrentPatientID: Exception caught: {0}", ex);
            }

            return new CurrentPatientResult { PatientGuid = patientGuid };
        }

        /// <summary>
        /// Returns the bespid's registered for patient with firstname <param name="firstname" /> and lastname <param name="lastname" />
        /// </summary>
        /// <param name="firstname">First name of patient</param>
        /// <param name="lastname">Last name of patient</param>
        /// <returns><see cref="PatientsBespid">Patients bespid</see><returns>The current bespids</returns></returns>
        public PatientsBespid GetPatientByFirstLastName(string firstname, string lastname)
        {
            // Returned with all properties null when the caller is rejected or no client connects.
            var patientBespids = new PatientsBespid();

            try
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("NoahWSIGUIStart.GetPatientByFirstLastName: Enter");
                }
                if (!GetIpAdd())
                {
                    throw new Exception("Outside calls to this service is not allowed");
                }
                lock (Locker)
                {
                    if (GetNoahClientConnection())
                    {
                        patientBespids.Firstname = firstname;
                        patientBespids.Lastname = lastname;
                        patientBespids.Bespids = _NoahClient.GetPatientByFirstLastName(firstname, lastname);
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("NoahWSIGUIStart.GetPatientByFirstLastName: Exception caught: {0}", ex);
            }
            return patientBespids;
        }

        /// <summary>
        /// Sets the current patient to patient with bespid <paramref name="bespid"/>.
        /// </summary>
        /// <param name="bespid">Bespid for patient to select</param>
        /// <returns><see cref="Patient">Patient</see><returns>
        /// <remarks>
        /// Sets the current patient to patient with bespid <paramref name="bespid"/>.
        /// If no other Noah GUIs are active, it also checks if a concept is active for patient and sets active concept for current user.
        /// </remarks>
        public Patient SetPatientByBESPID(string bespid)
        {
            var patient = new Patient();

            try
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("NoahWSIGUIStart.SetPatientByBESPID: Enter");
                }
                if (!GetIpAdd())
                {
                    throw new Exception("Outside calls to this service is not allowed");
                }

                lock (Locker)
                {
                    if (GetNoahClientConnection())
                    {
                        // The id from the client is returned together with the requested bespid.
                        // On failure, the default Patient with ID 0 and a null bespid is returned.
                        var patientId = _NoahClient.SetPatientByInfo(bespid);

                        patient = new Patient
                        {
                            BackEndSystemPatientId = bespid,
                            ID = patientId
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("NoahWSIGUIStart.SetPatientByBESPID: Exception caught: {0}", ex);
            }
            return patient;
        }

        /// <summary>
        /// Sets the current patient to patient with bespid <paramref name="bespid"/> and opens the Noah GUI
        /// </summary>
        /// <param name="bespid">Bespid for patient to select</param>
        /// <returns></returns>
        public Patient SetPatientByBESPIDAandStartsGUI(string bespid)
        {
            var patient = new Patient();

            try
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("NoahWSIGUIStart.SetPatientByBESPIDAandStartsGUI: Enter");
                }
                if (!GetIpAdd())
                {
                    throw new Exception("Outside calls to this service is not allowed");
                }

                lock (Locker)
                {
                    if (GetNoahClientConnection())
                    {
                        var patientId = _NoahClient.SetPatientByInfo(bespid);

                        patient = new Patient
                        {
                            BackEndSystemPatientId = bespid,
                            ID = patientId
                        };

                        // The GUI is opened only when the client returned an id other than -1; the
                        // Patient is returned either way.
                        if (patientId != -1)
                        {
                            _NoahClient.StartsGUI();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("NoahWSIGUIStart.SetPatientByBESPIDAandStartsGUI: Exception caught: {0}", ex);
            }
            return patient;
        }

        /// <summary>
        /// Sets the current patient to patient with patientguid <paramref name="patientguid"/> and opens the Noah GUI
        /// </summary>
        /// <param name="patientguid"></param>
        /// <returns></returns>
        public CurrentPatientResult SetPatientByPatientGUIDAndStartsGUI(string patientguid)
        {
            var patient = new CurrentPatientResult();

            try
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("NoahWSIGUIStart.SetPatientByPatientGUIDAandStartsGUI: Enter");
                }
                if (!GetIpAdd())
                {
                    throw new Exception("Outside calls to this service is not allowed");
                }


                // An invalid GUID string throws FormatException here, which is logged and rethrown
                // below.
                var pId = Guid.Parse(patientguid);

                lock (Locker)
                {
                    // An existing client is reused while Noah reports a connection. Otherwise
                    // GetNoahClientConnection creates a fresh one. On the reuse path, no reconnect
                    // or timer restart happens.
                    if ((NoahAPI.NoahAPI.IsNoahConnected() && _NoahClient != null) || GetNoahClientConnection())
                    {
                        var patientId = _NoahClient.SetPatientByPatientGUID(pId);

                        // PatientGuid is filled only when the client returned an id other than -1.
                        // The GUI is started only if Noah is not already running.
                        if (patientId != -1)
                        {
                            patient.PatientGuid = pId;
                            if (!NoahAPI.NoahAPI.IsNoahRunning())
                            {
                                _NoahClient.StartsGUI();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("NoahWSIGUIStart.SetPatientByPatientGUIDAandStartsGUI: Exception caught: {0}", ex);
                // Unlike the other operations, this fault reaches the WCF caller.
                throw;
            }

            return patient;
        }

        /// <summary>
        /// Starts/opens Noah GUI
        /// </summary>
        /// <returns></returns>
        public StartResult StartsGUI()
        {
            var started = new StartResult();
            try
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("NoahWSIGUIStart.StartsGUI: Enter");
                }

                if (!GetIpAdd())
                {
                    throw new Exception("Outside calls to this service is not allowed");
                }


                lock (Locker)
                {
                    if (GetNoahClientConnection())
                    {
                        // IsStarted carries the client's own result. It stays false when the
                        // caller is rejected or the connection fails.
                        started.IsStarted = _NoahClient.StartsGUI();
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("NoahWSIGUIStart.StartsGUI: {0}", ex);
            }
            return started;
        }

        /// <summary>
        /// Returns true if client host is the same computer as the host running Noah
        /// </summary>
        /// <returns></returns>
        private bool GetIpAdd()
        {

            var retVal = false;

            var prop = OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as
                RemoteEndpointMessageProperty;

            // Without a remote endpoint property the caller is rejected.
            if (prop != null)
            {
                if (prop.Address == "::1" || prop.Address == "127.0.0.1" || prop.Address == GetLocalIPV6())
                {
                    retVal = true;
                }
                return retVal;
            }
            return retVal;
        }

        /// <summary>
        /// Gets the current ip
        /// </summary>
        /// <returns>ip address</returns>
        private string GetLocalIPV6()
        {
            var retVal = string.Empty;
            // Only the first address DNS returns for the host name is checked. When it is IPv4,
            // the empty result means only the loopback addresses pass GetIpAdd.
            var host = Dns.GetHostEntry(Dns.GetHostName());
            var addresses = host.AddressList;
            if (addresses[0].AddressFamily == AddressFamily.InterNetworkV6)
            {
                retVal = addresses[0].ToString();
            }
            return retVal;
        }

        /// <summary>
        /// Disconnects from noah server - locks any call to disconnect
        /// </summary>
        private void Disconnect()
        {
            // The finally block clears _NoahClient even when the client's Disconnect throws, so
            // the next connection starts from null. The exception is still rethrown to the caller.
            lock (Locker)
            {
                try
                {
                    if (log.IsDebugEnabled)
                    {
                        log.DebugFormat("NoahWSIGUIStart.Disconnect: ");
                    }

                    if (_NoahClient != null)
                    {
                        _NoahClient.Disconnect();
                    }
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("NoahWSIGUIStart.Disconnect: {0}", ex);
                    throw;
                }
                finally
                {
                    _NoahClient = null;
                }
            }
        }

        /// <summary>
        /// Determines if a noah client connection is available
        /// </summary>
        /// <returns></returns>
        private bool GetNoahClientConnection()
        {
            var returnValue = true;
            lock (Locker)
            {
                // Check if we already are connected
                try
                {
                    // An existing client is disconnected first, so each successful call ends with
                    // a newly created, connected client and a newly started timer.
                    if (_NoahClient != null)
                    {
                        Disconnect();
                    }

                    if (_NoahClient == null)
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.DebugFormat("NoahWSIGUIStart.GetNoahClientConnection: NC = null");
                        }

                        // Any failure in construction or in NoahExtensionConnect, including a
                        // cancelled login, lands in the catch below.
                        _NoahClient = new NoahAPI.NoahAPI();
                        // Connect the client
                        _NoahClient.NoahExtensionConnect(null, null, null);

                        // 2 min timeout
                        var interval = 2 * 60 * 1000;

                        // The interval is 2 * 60 * 1000 = 120000 ms. The previous timer is
                        // disposed before it is replaced. AutoReset false makes the new timer fire
                        // once, 120000 ms after this connection.
                        if (_Timer != null)
                        {
                            _Timer.Dispose();
                        }
                        _Timer = new System.Timers.Timer(interval) { AutoReset = false };
                        _Timer.Elapsed += _Timer_Elapsed;
                        _Timer.Start();

                        if (_NoahClient == null)
                        {
                            throw new InvalidOperationException("Failed connect to NoahClient");
                        }
                    }
                    else
                    {
                        // Restart timer
                        if (log.IsDebugEnabled)
                        {
                            log.DebugFormat("NoahWSIGUIStart.GetNoahClientConnection: NC != null");
                        }
                        _Timer.Start();
                    }
                }
                catch (Exception ex)
                {
                    // A cancelled service-password prompt is logged only at debug level; any other
                    // failure is logged as an error. Either way, the client and timer are cleared
                    // and false is returned, so callers skip their Noah work and return defaults.
                    var userLoginEx = ex as NoahUserLoginException;
                    if (userLoginEx != null &&
                        userLoginEx.NoahError == (int)NoahError.UserPressedCancelServicePassword)
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.DebugFormat("NoahWSIGUIStart.GetNoahClientConnection: Login canecelled");
                        }
                    }
                    else
                    {
                        log.Error("NoahWSIGUIStart.GetNoahClientConnection: ", ex);
                    }

                    _NoahClient = null;
                    returnValue = false;
                    if (_Timer != null)
                    {
                        _Timer.Stop();
                    }
                    _Timer = null;
                }
                return returnValue;
            }
        }

        /// <summary>
        /// Disconnects from Noah server after 2 minutes.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("NoahWSIGUIStart._Timer_Elapsed: ");
            }

            // Runs on a thread-pool thread. Disconnect takes Locker, so it waits for any request
            // in progress before clearing the client.
            _Timer.Stop();

            Disconnect();
        }



        /// <summary>
        /// Performing application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// Disconnect from Noah Server
        /// </summary>
        public void Dispose()
        {
            // Disconnects only when a client exists, holding the same lock as the operations.
            lock (Locker)
            {
                if (_NoahClient != null)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.DebugFormat("NoahWSIGUIStart.Dispose: ");
                    }

                    Disconnect();
                }
            }
        }
    }
}
