/*
 * WCF service contract through which a client queues, resumes, cancels and inspects uploads, lists
 * recipients, reads a recipient's property, logs in, selects a dongle, requests an account and
 * checks that the service answers. Account-bound calls take login, domain and password on every
 * call, while GetStatus and the variants ending in an underscore take only the job id. Failures
 * travel as typed faults listed per operation and arrive as FaultException of that type, with
 * DentalShareFault as the general case.
 */
using System.ServiceModel;
using DentalShareServiceInterface.Events;


namespace DentalShareServiceInterface
{


  /// <summary>
  /// The namespace given here becomes part of the message and action names of every operation, so
  /// changing it breaks clients built against the current contract. Derived faults such as
  /// AuthenticationFault are listed next to DentalShareFault so each can be received as its own
  /// type.
  /// </summary>
  [ServiceContract(Namespace = "http://svc.dentalshare.welnodor.com/")]
  public interface IFileTransfer
  {
    /// <summary>
    /// Queues the upload of a file to a recipient.
    /// </summary>
    /// <param name="login">DentalShare account name of the sender</param>
    /// <param name="domain">URL pointing to a DentalShare web service (incl. protocol)</param>
    /// <param name="passwd">Password of the DentalShare account</param>
    /// <param name="recipient">DentalShare account name of the addressee</param>
    /// <param name="filename">File to upload</param>
    /// <param name="project">Project the file belongs to</param>
    /// <exception cref="DentalShareFault">Wraps the fault message inside .Net framework fault message semantics. This is the base class for several concrete faults.</exception>
    [OperationContract()]
    [FaultContract(typeof(DentalShareFault))]
    JobInfo UploadFile(string login, string domain, string passwd, string recipient, string filename, string project);


    /// <summary>
    /// Resumes an upload job.
    /// </summary>
    /// <param name="fileid">Job ID obtained from a previous call to 'UploadFile(...)'</param>
    /// <exception cref="UnknownJobFault">Wraps a fault message that indicates that the given job ID is not known.</exception>
    /// <exception cref="DentalShareFault">Wraps any other fault message.</exception>
    [OperationContract()]
    [FaultContract(typeof(UnknownJobFault))]
    [FaultContract(typeof(DentalShareFault))]
    JobInfo ResumeUpload_(string fileid);


    /// <summary>
    /// Resumes an upload job of the given account.
    /// </summary>
    /// <param name="login">DentalShare account name of the sender</param>
    /// <param name="domain">URL pointing to a DentalShare web service</param>
    /// <param name="passwd">Password of the DentalShare account</param>
    /// <param name="fileid">Job ID obtained from a previous call to 'UploadFile(...)'</param>
    /// <exception cref="UnknownJobFault">Wraps a fault message that indicates that the given job ID is not known.</exception>
    /// <exception cref="WrongUserFault">If a job ID is valid but it's not for the given user account.</exception>
    /// <exception cref="DentalShareFault">Wraps any other fault message.</exception>
    [OperationContract()]
    [FaultContract(typeof(UnknownJobFault))]
    [FaultContract(typeof(WrongUserFault))]
    [FaultContract(typeof(DentalShareFault))]
    JobInfo ResumeUpload(string login, string domain, string passwd, string fileid);


    /// <summary>
    /// Cancels an upload job.
    /// </summary>
    /// <param name="fileid">Job ID obtained from a previous call to 'UploadFile(...)'</param>
    /// <exception cref="UnknownJobFault">Wraps a fault message that indicates that the given job ID is not known.</exception>
    /// <exception cref="DentalShareFault">Wraps any other fault message.</exception>
    [OperationContract()]
    [FaultContract(typeof(UnknownJobFault))]
    [FaultContract(typeof(DentalShareFault))]
    JobInfo CancelUpload_(string fileid);


    /// <summary>
    /// Cancels an upload job of the given account.
    /// </summary>
    /// <param name="login">DentalShare account name of the sender</param>
    /// <param name="domain">URL pointing to a DentalShare web service</param>
    /// <param name="passwd">Password of the DentalShare account</param>
    /// <param name="fileid">Job ID obtained from a previous call to 'UploadFile(...)'</param>
    /// <exception cref="UnknownJobFault">Wraps a fault message that indicates that the given job ID is not known.</exception>
    /// <exception cref="WrongUserFault">If the job ID is valid but it's not for the given user account.</exception>
    /// <exception cref="DentalShareFault">Wraps any other fault message.</exception>
    [OperationContract()]
    [FaultContract(typeof(UnknownJobFault))]
    [FaultContract(typeof(WrongUserFault))]
    [FaultContract(typeof(DentalShareFault))]
    JobInfo CancelUpload(string login, string domain, string passwd, string fileid);


    /// <summary>
    /// Retrieves what is known for the given upload job ID.
    /// </summary>
    /// <param name="fileid">Job ID obtained from a previous call to 'UploadFile(...)'</param>
    /// <exception cref="UnknownJobFault">Wraps a fault message that indicates that the given job ID is not known.</exception>
    /// <exception cref="DentalShareFault">Wraps any other fault message.</exception>
    [OperationContract()]
    [FaultContract(typeof(UnknownJobFault))]
    [FaultContract(typeof(DentalShareFault))]
    JobInfo GetStatus(string fileid);


    /// <summary>
    /// Retrieves the upload jobs.
    /// </summary>
    /// <exception cref="DentalShareFault">Wraps any fault message.</exception>
    [OperationContract()]
    [FaultContract(typeof(DentalShareFault))]
    JobInfo[] ListUploadJobs();


    /// <summary>
    /// Queries the possible upload target users.
    /// </summary>
    /// <param name="login">DentalShare account name of the sender</param>
    /// <param name="domain">URL pointing to a DentalShare web service (incl. protocol)</param>
    /// <param name="passwd">Password of the DentalShare account</param>
    /// <exception cref="AuthenticationFault">Invalid credentials were provided.</exception>
    /// <exception cref="ServerUnreachableFault">The DentalShare server does not respond.</exception>
    [OperationContract()]
    [FaultContract(typeof(AuthenticationFault))]
    [FaultContract(typeof(ServerUnreachableFault))]
    [FaultContract(typeof(DentalShareFault))]
    TargetUser[] ListTargetUsers(string login, string domain, string passwd);


    /// <summary>
    /// Retrieves a property associated with a user account.
    /// </summary>
    [OperationContract()]
    [FaultContract(typeof(AuthenticationFault))]
    [FaultContract(typeof(UnknownPropertyFault))]
    [FaultContract(typeof(ServerUnreachableFault))]
    [FaultContract(typeof(DentalShareFault))]
    Property GetUserProperty(string myLogin, string myDomain, string myPasswd, string userName, string propertyName);


    /// <summary>
    /// Performs the login into the DentalShare server.
    /// </summary>
    [OperationContract()]
    [FaultContract(typeof(ServerUnreachableFault))]
    [FaultContract(typeof(DentalShareFault))]
    bool Login(string login, string domain, string passwd);


    /// <summary>
    /// Takes a dongle id and no credentials, unlike the account calls; DentalShareFault is the only
    /// fault type declared for it.
    /// </summary>
    [OperationContract()]
    [FaultContract(typeof(DentalShareFault))]
    bool SelectDongle(string dongleId);


    /// <summary>
    /// Declares no fault contract, so no typed fault is part of this operation. The
    /// SignupInformation constructor checks run only where the object is built, because the service
    /// receives a deserialized copy created without that constructor.
    /// </summary>
    [OperationContract()]
    int SignupNewUser(SignupInformation info);


    /// <summary>
    /// Takes no arguments and declares no faults; when the service cannot be reached, the client
    /// proxy throws a communication exception rather than returning false.
    /// </summary>
    [OperationContract()]
    bool IsAlive();
  }
}
