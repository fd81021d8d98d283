/*
 * Stand-in for the upload service that implements IFileTransfer and for the DentalShare server at
 * each call's domain, neither of which is part of this project or can be had. It answers for one
 * server address only, and knows the ids of the dongles attached. Accounts, their properties, jobs
 * and the files delivered to each recipient live in memory behind one lock; an upload runs at once
 * by reading and gzip-compressing the file instead of sending it to a server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using DentalShareServiceInterface.Events;


namespace DentalShareServiceInterface.Stubs
{
  /// <summary>
  /// One instance serves every call, so accounts and jobs outlive a single request.
  /// </summary>
  [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
  public class FileTransferStub : IFileTransfer
  {
    private readonly object sync = new object();
    private readonly string domain;
    private readonly string[] dongles;
    private readonly List<Account> accounts = new List<Account>();
    private readonly List<Job> jobs = new List<Job>();


    public FileTransferStub(string domain, params string[] dongles)
    {
      this.domain = domain;
      this.dongles = dongles;
    }


    public bool IsAlive()
    {
      return true;
    }


    /// <summary>
    /// Keeps the account with its properties and returns its number, counted from 1.
    /// </summary>
    public int SignupNewUser(SignupInformation info)
    {
      lock (sync)
      {
        if (FindAccount(info.Login) != null) throw new FaultException(string.Format("Login {0} is taken", info.Login));
        accounts.Add(new Account(info, DateTime.Now));
        return accounts.Count;
      }
    }


    public bool Login(string login, string domain, string passwd)
    {
      lock (sync)
      {
        CheckDomain(domain);
        return FindAccount(login, passwd) != null;
      }
    }


    public TargetUser[] ListTargetUsers(string login, string domain, string passwd)
    {
      lock (sync)
      {
        Account me = Authenticate(login, domain, passwd);
        return accounts.Where(a => a != me).Select(a => a.ToTargetUser()).ToArray();
      }
    }


    public Property GetUserProperty(string myLogin, string myDomain, string myPasswd, string userName, string propertyName)
    {
      lock (sync)
      {
        Authenticate(myLogin, myDomain, myPasswd);
        Account user = FindAccount(userName);
        Property property = (user == null) ? null : user.Properties.FirstOrDefault(p => p.PropertyName == propertyName);
        if (property == null)
        {
          UnknownPropertyFault fault = new UnknownPropertyFault(string.Format("User {0} has no property {1}", userName, propertyName));
          throw new FaultException<UnknownPropertyFault>(fault, fault.Message);
        }
        return property;
      }
    }


    public bool SelectDongle(string dongleId)
    {
      return dongles.Contains(dongleId);
    }


    /// <summary>
    /// A file that cannot be found comes back as a DentalShareFault whose Details hold the
    /// exception; otherwise the job is kept and run at once.
    /// </summary>
    public JobInfo UploadFile(string login, string domain, string passwd, string recipient, string filename, string project)
    {
      FileInfo file = new FileInfo(filename);
      long size;
      try
      {
        size = file.Length;
      }
      catch (IOException ex)
      {
        throw new FaultException<DentalShareFault>(new DentalShareFault(ex), ex.Message);
      }

      JobInfo info = new JobInfo(Guid.NewGuid().ToString("N"), null, file.Name, file.FullName, project, login, recipient, file.LastWriteTime.ToFileTime(), size, false);
      lock (sync)
      {
        Job job = new Job(info, domain, passwd);
        jobs.Add(job);
        Run(job);
      }
      return info;
    }


    public JobInfo GetStatus(string fileid)
    {
      lock (sync)
      {
        return FindJob(fileid).Info;
      }
    }


    public JobInfo ResumeUpload_(string fileid)
    {
      lock (sync)
      {
        return Resume(FindJob(fileid));
      }
    }


    public JobInfo ResumeUpload(string login, string domain, string passwd, string fileid)
    {
      lock (sync)
      {
        return Resume(FindOwnJob(login, domain, passwd, fileid));
      }
    }


    public JobInfo CancelUpload_(string fileid)
    {
      lock (sync)
      {
        return Cancel(FindJob(fileid));
      }
    }


    public JobInfo CancelUpload(string login, string domain, string passwd, string fileid)
    {
      lock (sync)
      {
        return Cancel(FindOwnJob(login, domain, passwd, fileid));
      }
    }


    public JobInfo[] ListUploadJobs()
    {
      lock (sync)
      {
        return jobs.Select(j => j.Info).ToArray();
      }
    }


    /// <summary>
    /// Fails the job where the sender's domain or credentials fail or the recipient has no account;
    /// else compresses the file while its progress follows, and delivers the result.
    /// </summary>
    private void Run(Job job)
    {
      JobInfo info = job.Info;
      info.StartedAt = DateTime.Now;
      info.Reason = null;
      Account recipient = FindAccount(info.Recipient);
      if (domain != job.Domain) Fail(info, new ServerUnreachableFault(job.Domain).Message);
      else if (FindAccount(info.Sender, job.Password) == null) Fail(info, AuthenticationFault.MESSAGE);
      else if (recipient == null) Fail(info, string.Format("Recipient {0} is unknown", info.Recipient));
      else
      {
        byte[] data = File.ReadAllBytes(info.FullPath);
        UploadProgress progress = new UploadProgress(info.JobKey, info.Filename, info.FullPath, data.Length);
        progress.OnProgressChanged += p => info.Progress = p;
        info.Progress = progress;
        MemoryStream packed = new MemoryStream();
        using (GZipStream zip = new GZipStream(packed, CompressionMode.Compress, true))
        {
          zip.Write(data, 0, data.Length);
        }
        progress.UpdateCompress(data.Length, packed.Length);
        progress.UploadFinished(packed.Length);
        recipient.Received.Add(packed.ToArray());
        info.Status = "Finished";
      }
      info.FinishedAt = DateTime.Now;
    }


    private static void Fail(JobInfo info, string reason)
    {
      info.Status = "Failed";
      info.Reason = reason;
    }


    private JobInfo Resume(Job job)
    {
      if ((job.Info.Status == "Failed") || (job.Info.Status == "Cancelled"))
      {
        job.Info.RetryLevel++;
        Run(job);
      }
      return job.Info;
    }


    private static JobInfo Cancel(Job job)
    {
      if (job.Info.Status != "Finished")
      {
        job.Info.Status = "Cancelled";
        job.Info.FinishedAt = DateTime.Now;
      }
      return job.Info;
    }


    private void CheckDomain(string domain)
    {
      if (domain != this.domain)
      {
        ServerUnreachableFault fault = new ServerUnreachableFault(domain);
        throw new FaultException<ServerUnreachableFault>(fault, fault.Message);
      }
    }


    private Account Authenticate(string login, string domain, string passwd)
    {
      CheckDomain(domain);
      Account account = FindAccount(login, passwd);
      if (account == null) throw new FaultException<AuthenticationFault>(new AuthenticationFault(), AuthenticationFault.MESSAGE);
      return account;
    }


    private Account FindAccount(string login)
    {
      return accounts.FirstOrDefault(a => a.Info.Login == login);
    }


    private Account FindAccount(string login, string passwd)
    {
      Account account = FindAccount(login);
      return ((account != null) && (account.Info.Password == passwd)) ? account : null;
    }


    private Job FindJob(string fileid)
    {
      Job job = jobs.FirstOrDefault(j => j.Info.JobKey == fileid);
      if (job == null)
      {
        UnknownJobFault fault = new UnknownJobFault(fileid);
        throw new FaultException<UnknownJobFault>(fault, fault.Message);
      }
      return job;
    }


    private Job FindOwnJob(string login, string domain, string passwd, string fileid)
    {
      Job job = FindJob(fileid);
      if ((job.Info.Sender != login) || (job.Domain != domain) || (job.Password != passwd))
        throw new FaultException<WrongUserFault>(new WrongUserFault(), WrongUserFault.MESSAGE);
      return job;
    }

    //-----------------------------------------------------------

    /// <summary>
    /// A signed-up account, its properties and the compressed files delivered to it.
    /// </summary>
    private class Account
    {
      public readonly SignupInformation Info;
      public readonly List<Property> Properties = new List<Property>();
      public readonly List<byte[]> Received = new List<byte[]>();


      /// <summary>
      /// Every non-empty signup field but login and password becomes a property of the same name.
      /// </summary>
      public Account(SignupInformation info, DateTime signedUp)
      {
        Info = info;
        string[] names = { "Group", "Name", "DongleID", "URL", "ImageURL", "Email", "Description" };
        string[] values = { info.Group, info.Name, info.DongleID, info.URL, info.ImageURL, info.Email, info.Description };
        using (SHA1 sha = SHA1.Create())
        {
          for (int i = 0; i < names.Length; i++)
          {
            if (string.IsNullOrEmpty(values[i])) continue;
            byte[] content = Encoding.UTF8.GetBytes(values[i]);
            Property property = new Property(names[i], signedUp, BitConverter.ToString(sha.ComputeHash(content)).Replace("-", ""));
            property.Content = content;
            Properties.Add(property);
          }
        }
      }


      public TargetUser ToTargetUser()
      {
        TargetUser user = new TargetUser();
        user.UserName = Info.Login;
        user.DisplayName = Info.Name;
        user.URL = Info.URL;
        user.ImgURL = Info.ImageURL;
        user.Description = Info.Description;
        user.PropertyInfo = Properties.Select(p => new PropertyInfo(p.PropertyName, p.LastChanged, p.Hash)).ToArray();
        return user;
      }
    }

    //-----------------------------------------------------------

    /// <summary>
    /// A job with the password and domain of the account that queued it, whose login is its Sender.
    /// </summary>
    private class Job
    {
      public readonly JobInfo Info;
      public readonly string Domain;
      public readonly string Password;


      public Job(JobInfo info, string domain, string password)
      {
        Info = info;
        Domain = domain;
        Password = password;
      }
    }
  }
}
