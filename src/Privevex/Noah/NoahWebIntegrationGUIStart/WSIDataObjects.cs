/*
 * Plain result types returned by the service, each left at its default values when an operation
 * fails or the caller is rejected.
 */
namespace Privevex.Noah.NoahWebIntegrationGUIStart
{
    using Privevex.Noah.NoahDataInterfaces;
    using System;

    public class StartResult
    {
        public bool IsStarted { get; set; }
    }

    public class Patient
    {
        /// <summary>
        /// 0 when no client connected; otherwise the id the client returned for the bespid.
        /// </summary>
        public int ID { get; set; }
        public string BackEndSystemPatientId { get; set; }
    }

    public class PatientsBespid
    {
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string[] Bespids { get; set; }
    }

    public class AppInstanceResult
    {
        public string AppInstanceId { get; set; }
    }

    public class CurrentPatientResult
    {
        /// <summary>
        /// Null unless a patient was found or selected.
        /// </summary>
        public Guid? PatientGuid { get; set; }
    }
}
