// Stand-in for the Noah client library (Privevex.Noah.NoahAPI) and the Noah server behind it, which are
// the maker's and served by no registry. The server's data is one XML file (noah-data.xml); the current
// patient and the state of Noah's window belong to the server and are shared by every NoahAPI object.
// Noah's own window is a host program and is not rebuilt: opening it is only recorded.
namespace Privevex.Noah.NoahAPI
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// What the Noah host program starts and stops.
    /// </summary>
    public interface INoahExtension
    {
        void Start();

        void Stop();
    }

    /// <summary>
    /// The Noah server: its data file, and per data file the current patient and whether Noah's window is open.
    /// </summary>
    internal static class NoahServer
    {
        internal class State
        {
            public Guid? CurrentPatient;
            public bool Running;
        }

        private static readonly Dictionary<string, State> States = new Dictionary<string, State>();

        /// <summary>
        /// NOAH_DATA, else noah-data.xml beside this assembly.
        /// </summary>
        public static string DataPath
        {
            get
            {
                return Path.GetFullPath(Environment.GetEnvironmentVariable("NOAH_DATA") ??
                    Path.Combine(Path.GetDirectoryName(typeof(NoahServer).Assembly.Location), "noah-data.xml"));
            }
        }

        public static XElement Load()
        {
            return XDocument.Load(DataPath).Root;
        }

        public static T Use<T>(Func<State, T> action)
        {
            lock (States)
            {
                var path = DataPath;
                State state;
                if (!States.TryGetValue(path, out state))
                {
                    States[path] = state = new State();
                }
                return action(state);
            }
        }
    }

    /// <summary>
    /// A client of the Noah server.
    /// </summary>
    public class NoahAPI
    {
        private XElement _data;

        /// <summary>
        /// Connects to the Noah server; fails when its data can't be reached.
        /// </summary>
        public void NoahExtensionConnect(string userName, string password, object owner)
        {
            _data = NoahServer.Load();
        }

        public void Disconnect()
        {
            _data = null;
        }

        /// <summary>
        /// The BESPIDs of the patients with that first and last name.
        /// </summary>
        public string[] GetPatientByFirstLastName(string firstName, string lastName)
        {
            return Patients()
                .Where(p => (string)p.Attribute("firstName") == firstName && (string)p.Attribute("lastName") == lastName)
                .SelectMany(p => p.Elements("bespid").Select(b => b.Value))
                .ToArray();
        }

        /// <summary>
        /// Makes the patient with that BESPID current; returns its id, or -1 when there is none.
        /// </summary>
        public int SetPatientByInfo(string bespid)
        {
            return SetPatient(Patients().FirstOrDefault(p => p.Elements("bespid").Any(b => b.Value == bespid)));
        }

        /// <summary>
        /// Makes the patient with that GUID current; returns its id, or -1 when there is none.
        /// </summary>
        public int SetPatientByPatientGUID(Guid patientGuid)
        {
            return SetPatient(PatientByGuid(patientGuid));
        }

        public Guid? GetCurrentPatientID()
        {
            return NoahServer.Use(state => state.CurrentPatient);
        }

        /// <summary>
        /// Opens Noah's window: records that it is open and names the current patient.
        /// </summary>
        public bool StartsGUI()
        {
            var patient = PatientByGuid(GetCurrentPatientID());
            Console.WriteLine("Noah window opened, current patient: {0}",
                patient == null ? "none" : patient.Attribute("firstName").Value + " " + patient.Attribute("lastName").Value);
            return NoahServer.Use(state => state.Running = true);
        }

        public static bool IsNoahConnected()
        {
            return File.Exists(NoahServer.DataPath);
        }

        public static bool IsNoahRunning()
        {
            return NoahServer.Use(state => state.Running);
        }

        private IEnumerable<XElement> Patients()
        {
            if (_data == null)
            {
                throw new InvalidOperationException("Not connected to the Noah server");
            }
            return _data.Elements("patient");
        }

        private XElement PatientByGuid(Guid? patientGuid)
        {
            return Patients().FirstOrDefault(p => (Guid)p.Attribute("guid") == patientGuid);
        }

        private int SetPatient(XElement patient)
        {
            if (patient == null)
            {
                return -1;
            }
            NoahServer.Use(state => state.CurrentPatient = (Guid)patient.Attribute("guid"));
            return (int)patient.Attribute("id");
        }
    }
}
