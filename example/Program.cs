/*
 * The README's example: hosts the stand-in service from stubs/ on loopback, then uses it only
 * through the IFileTransfer contract to sign up two accounts and upload the files named on the
 * command line.
 */
using System;
using System.ServiceModel;
using DentalShareServiceInterface;
using DentalShareServiceInterface.Stubs;


namespace Example
{
  /// <summary>
  /// One host serves the whole run and answers on port 8733 only. The finally block closes the host
  /// even when a fault that is not caught here ends the loop.
  /// </summary>
  public static class Program
  {
    /// <summary>
    /// The stub answers only for this server address, and each upload passes the same address back
    /// to it.
    /// </summary>
    private const string Domain = "http://localhost/dentalshare/";


    public static void Main(string[] args)
    {
      Uri address = new Uri("http://localhost:8733/");
      // Passing an instance instead of a type relies on the stub's single-instance behavior. No
      // dongle ids are given, so SelectDongle returns false for any id.
      ServiceHost host = new ServiceHost(new FileTransferStub(Domain), address);
      host.AddServiceEndpoint(typeof(IFileTransfer), new BasicHttpBinding(), "");
      host.Open();
      try
      {
        ChannelFactory<IFileTransfer> factory = new ChannelFactory<IFileTransfer>(new BasicHttpBinding(), new EndpointAddress(address));
        IFileTransfer service = factory.CreateChannel();
        // Both accounts must exist before any upload. An upload to a recipient without an account
        // still returns a job, but its status is Failed.
        service.SignupNewUser(new SignupInformation("lab", "sender", "secret", "Sender Lab", "D-1", null, null, null, "Sends scans"));
        service.SignupNewUser(new SignupInformation("clinic", "recipient", "secret", "Recipient Clinic", "D-2", null, null, null, "Receives scans"));
        foreach (string file in args)
        {
          // A file name that cannot be found raises a DentalShareFault that is not caught here,
          // and it ends the loop.
          JobInfo job = service.UploadFile("sender", Domain, "secret", "recipient", file, "example");
          // Progress is set only when an upload finishes, so a failed job prints its Reason
          // instead.
          Console.WriteLine("{0}  {1} bytes  {2}", job.Summary, job.FileSize, (job.Progress != null) ? job.Progress.ProgressDetails : job.Reason);
        }
        try
        {
          // An unknown key comes back as a typed fault rather than as a null job.
          service.GetStatus("no-such-job");
        }
        catch (FaultException<UnknownJobFault> fault)
        {
          Console.WriteLine(fault.Detail.Message);
        }
        factory.Close();
      }
      finally
      {
        host.Close();
      }
    }
  }
}
