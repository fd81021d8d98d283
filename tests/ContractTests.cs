/*
 * Checks the stub through a real WCF channel, so every failure arrives as a FaultException, typed
 * by its detail class. xUnit builds a new instance for each test. The constructor therefore gives
 * each test its own host, stub, empty account list and temporary file, and Dispose removes all of
 * them. Each test first signs up the accounts it needs with Signup, then uploads, resumes, cancels
 * or queries them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using DentalShareServiceInterface.Stubs;
using Xunit;


namespace DentalShareServiceInterface.Tests
{
  /// <summary>
  /// Hosts the stand-in from stubs/ on a free loopback port and calls it through the contract.
  /// </summary>
  public class ContractTests : IDisposable
  {
    /// <summary>
    /// It must equal the address the stub was built with; otherwise every domain-checked call
    /// faults with ServerUnreachableFault.
    /// </summary>
    private const string Domain = "http://localhost/dentalshare/";
    private readonly ServiceHost host;
    private readonly ChannelFactory<IFileTransfer> factory;
    private readonly IFileTransfer service;
    /// <summary>
    /// GetTempFileName creates an empty file; the constructor fills it.
    /// </summary>
    private readonly string file = Path.GetTempFileName();


    public ContractTests()
    {
      // Binding to port 0 makes the operating system pick a free port. The listener is stopped at
      // once so the host can bind that port.
      TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      int port = ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      Uri address = new Uri("http://127.0.0.1:" + port + "/");
      // D-1 is the only dongle id SelectDongle accepts.
      host = new ServiceHost(new FileTransferStub(Domain, "D-1"), address);
      host.AddServiceEndpoint(typeof(IFileTransfer), new BasicHttpBinding(), "");
      host.Open();
      factory = new ChannelFactory<IFileTransfer>(new BasicHttpBinding(), new EndpointAddress(address));
      service = factory.CreateChannel();
      // The file holds 5000 identical ASCII bytes, which gzip shrinks far below 10 percent of
      // their size.
      File.WriteAllText(file, new string('a', 5000));
    }


    public void Dispose()
    {
      // Abort ends the channel without the closing exchange of Close.
      factory.Abort();
      host.Close();
      File.Delete(file);
    }


    private int Signup(string login)
    {
      // Password is pw and the name is the login in upper case. The image URL is null and the
      // email is empty, so neither becomes a property; the test at 563 relies on this.
      return service.SignupNewUser(new SignupInformation("lab", login, "pw", login.ToUpper(), "D-1", "http://" + login + "/", null, "", "about " + login));
    }


    [Fact]
    public void SignupNewUserCreatesAccounts()
    {
      // Account numbers are the list count after the add, so the first account is 1.
      Assert.Equal(1, Signup("anna"));
      Assert.Equal(2, Signup("ben"));
      // A duplicate login raises an untyped FaultException and leaves the list unchanged.
      Assert.Throws<FaultException>(() => Signup("anna"));
      Assert.True(service.Login("ben", Domain, "pw"));
    }


    [Fact]
    public void UploadFileReturnsJobFromFile()
    {
      Signup("anna");
      Signup("ben");
      JobInfo job = service.UploadFile("anna", Domain, "pw", "ben", file, "crowns");

      Assert.Equal(Path.GetFileName(file), job.Filename);
      Assert.Equal(Path.GetFullPath(file), job.FullPath);
      Assert.Equal(5000L, job.FileSize);
      Assert.Equal(File.GetLastWriteTime(file).ToFileTime(), job.FileTime);
      Assert.Equal(new[] { "anna", "ben", "crowns", "Finished" }, new[] { job.Sender, job.Recipient, job.Project, job.Status });
      Assert.Equal(5000L, job.Progress.SourceSize);
      // After the in-memory compression, UploadFinished sets upload progress to 1.0.
      Assert.Equal(1.0, job.Progress.UploadProg);
      // A ratio of 1 - packed/source above 0.9 means the 5000 bytes packed to under 500.
      Assert.True(job.Progress.CompressRatio > 0.9);
      Assert.NotNull(job.FinishedAt);
      Assert.Equal("Finished", service.GetStatus(job.JobKey).Status);
      // Only one job is listed. The failing upload below throws while reading the file length,
      // before any job is created.
      Assert.Equal(job.JobKey, service.ListUploadJobs().Single().JobKey);

      // FileInfo.Length throws FileNotFoundException, an IOException. The fault's Details hold the
      // exception text, which includes its type name.
      FaultException<DentalShareFault> missing = Assert.Throws<FaultException<DentalShareFault>>(() => service.UploadFile("anna", Domain, "pw", "ben", file + ".missing", null));
      Assert.Contains("FileNotFoundException", missing.Detail.Details);
    }


    [Fact]
    public void ResumeAndCancelChangeJobs()
    {
      Signup("anna");
      // Ben has no account yet, so Run fails the job but still returns and stores it.
      JobInfo job = service.UploadFile("anna", Domain, "pw", "ben", file, null);
      Assert.Equal("Failed", job.Status);

      // This variant needs no credentials; any job that has not finished becomes Cancelled.
      Assert.Equal("Cancelled", service.CancelUpload_(job.JobKey).Status);
      Signup("ben");
      // Resume reruns only Failed or Cancelled jobs and raises RetryLevel first. Ben now exists,
      // so the job finishes, and Run clears the old Reason.
      JobInfo resumed = service.ResumeUpload("anna", Domain, "pw", job.JobKey);
      Assert.Equal("Finished", resumed.Status);
      Assert.Null(resumed.Reason);
      Assert.EndsWith("(Finished), retry #1", resumed.Summary);
      // Cancel leaves a finished job unchanged.
      Assert.Equal("Finished", service.CancelUpload("anna", Domain, "pw", job.JobKey).Status);
      // A finished job is not rerun, so RetryLevel stays at 1.
      Assert.Equal(1, service.ResumeUpload_(job.JobKey).RetryLevel);

      Assert.Throws<FaultException<UnknownJobFault>>(() => service.ResumeUpload_("nope"));
      Assert.Equal("DentalShare job nope is unknown", Assert.Throws<FaultException<UnknownJobFault>>(() => service.CancelUpload("anna", Domain, "pw", "nope")).Detail.Message);
      Assert.Throws<FaultException<UnknownJobFault>>(() => service.GetStatus("nope"));
      // FindOwnJob compares the login, domain and password stored with the job; ben is not its
      // sender.
      Assert.Throws<FaultException<WrongUserFault>>(() => service.ResumeUpload("ben", Domain, "pw", job.JobKey));
      Assert.Throws<FaultException<WrongUserFault>>(() => service.CancelUpload("anna", Domain, "other", job.JobKey));
    }


    [Fact]
    public void RecipientsAndProperties()
    {
      Signup("anna");
      Signup("ben");
      // The caller is left out of the list, so only ben remains.
      TargetUser ben = service.ListTargetUsers("anna", Domain, "pw").Single();
      Assert.Equal(new[] { "ben", "BEN", "http://ben/", null, "about ben" }, new[] { ben.UserName, ben.DisplayName, ben.URL, ben.ImgURL, ben.Description });
      // The order follows the stub's fixed name list. The null image URL and the empty email are
      // skipped.
      Assert.Equal(new[] { "Group", "Name", "DongleID", "URL", "Description" }, ben.PropertyInfo.Select(p => p.PropertyName));

      Property name = service.GetUserProperty("anna", Domain, "pw", "ben", "Name");
      Assert.Equal("BEN", Encoding.UTF8.GetString(name.Content));
      // The hash is SHA-1 of the UTF-8 value, written as 40 upper-case hex digits with the dashes
      // removed.
      Assert.Matches("^[0-9A-F]{40}$", name.Hash);
      // Index 1 is Name, because Group comes first.
      Assert.Equal(ben.PropertyInfo[1].Hash, name.Hash);

      Assert.Throws<FaultException<AuthenticationFault>>(() => service.ListTargetUsers("anna", Domain, "wrong"));
      // Authentication fails before the property lookup, even though ben exists.
      Assert.Throws<FaultException<AuthenticationFault>>(() => service.GetUserProperty("nobody", Domain, "pw", "ben", "Name"));
      Assert.Contains("Email", Assert.Throws<FaultException<UnknownPropertyFault>>(() => service.GetUserProperty("anna", Domain, "pw", "ben", "Email")).Detail.Message);
      // An unknown user gives the same fault as an unknown property.
      Assert.Throws<FaultException<UnknownPropertyFault>>(() => service.GetUserProperty("anna", Domain, "pw", "carl", "Name"));
      // The domain is checked before the credentials.
      Assert.Equal("Dentalshare server at http://elsewhere/ is unreachable", Assert.Throws<FaultException<ServerUnreachableFault>>(() => service.ListTargetUsers("anna", "http://elsewhere/", "pw")).Detail.Message);
      Assert.Throws<FaultException<ServerUnreachableFault>>(() => service.GetUserProperty("anna", "http://elsewhere/", "pw", "ben", "Name"));
    }


    [Fact]
    public void Housekeeping()
    {
      Signup("anna");
      Assert.True(service.Login("anna", Domain, "pw"));
      Assert.False(service.Login("anna", Domain, "wrong"));
      // Bad credentials make Login return false, while a wrong domain throws.
      Assert.False(service.Login("nobody", Domain, "pw"));
      Assert.Throws<FaultException<ServerUnreachableFault>>(() => service.Login("anna", "http://elsewhere/", "pw"));
      Assert.True(service.SelectDongle("D-1"));
      Assert.False(service.SelectDongle("D-2"));
      Assert.True(service.IsAlive());
    }
  }
}
