/*
 * Declares a WCF service contract whose operations are served as HTTP endpoints, each WebGet or
 * WebInvoke attribute mapping one URI template to one method. The POST operation reads a JSON
 * body, while the GET operations take any input from path segments such as {bespid} or
 * {patientguid}, bound by name to their string parameters.
 */
using System.ServiceModel;
using System.ServiceModel.Web;


namespace Privevex.Noah.NoahWebIntegrationGUIStart
{
    [ServiceContract]
    public interface INoahWSIGUIStart
    {
        /// <summary>
        /// WrappedRequest means the JSON body is one object whose firstname and lastname members
        /// are matched to the parameters by name.
        /// </summary>
        [OperationContract()]
        [WebInvoke(Method = "POST", UriTemplate = "patient/firstlastname",
                 RequestFormat = WebMessageFormat.Json,
                 ResponseFormat = WebMessageFormat.Json,
                 BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        PatientsBespid GetPatientByFirstLastName(string firstname, string lastname);

        /// <summary>
        /// No formats are set here, so the endpoint's default message format applies.
        /// </summary>
        [OperationContract()]
        [WebGet(UriTemplate = "noah4/patient({bespid})")]
        Patient SetPatientByBESPID(string bespid);

        [OperationContract()]
        [WebGet(UriTemplate = "noah4/bespid({bespid})")]
        Patient SetPatientByBESPIDAandStartsGUI(string bespid);

        [OperationContract()]
        [WebGet(UriTemplate = "noah4",
                RequestFormat = WebMessageFormat.Json,
                ResponseFormat = WebMessageFormat.Json)]
        StartResult StartsGUI();

        /// <summary>
        /// The GUID arrives as raw path text; nothing in the contract checks its format.
        /// </summary>
        [OperationContract()]
        [WebGet(UriTemplate = "noah4/patientguid/{patientguid}",
                RequestFormat = WebMessageFormat.Json,
                ResponseFormat = WebMessageFormat.Json)]
        CurrentPatientResult SetPatientByPatientGUIDAndStartsGUI(string patientguid);

        [OperationContract()]
        [WebGet(UriTemplate = "noah4/instanceid",
                RequestFormat = WebMessageFormat.Json,
                ResponseFormat = WebMessageFormat.Json)]
        AppInstanceResult GetAppInstanceID();


        [OperationContract()]
        [WebGet(UriTemplate = "noah4/currentpatient",
                RequestFormat = WebMessageFormat.Json,
                ResponseFormat = WebMessageFormat.Json)]
        CurrentPatientResult GetCurrentPatientID();


    }
}
