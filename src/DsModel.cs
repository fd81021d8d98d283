/*
 * Data contracts exchanged with the upload service: signup details, a fault hierarchy rooted in
 * DentalShareFault, queue entries, server properties and possible recipients. Faults built through
 * these constructors always carry a non-null Message, and carry Details only when an exception was
 * supplied. JobInfo splits into values fixed at construction and mutable state whose setters raise
 * PropertyChanged. Its Progress refers to an UploadProgress from the events namespace, which
 * changes in place. PropertyInfo describes a server property by name, change time and hash;
 * Property adds the raw bytes, and TargetUser bundles a recipient with optional arrays of services
 * and property descriptions.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;


namespace DentalShareServiceInterface
{
  /// <summary>
  /// Information that is required when requesting an account for DentalShare.
  /// </summary>
  [DataContract()]
  public class SignupInformation
  {
    [DataMember()]
    public string Group;
    [DataMember()]
    public string Login;
    [DataMember()]
    public string Password;
    [DataMember()]
    public string Name;
    [DataMember()]
    public string DongleID;
    [DataMember()]
    public string URL;
    [DataMember()]
    public string ImageURL;
    [DataMember()]
    public string Email;
    [DataMember()]
    public string Description;

    /// <summary>
    /// Group, description, login, password, name and dongle must be non-empty, checked in that
    /// order; a null or empty value throws ArgumentNullException naming that parameter. URL, image
    /// URL and email may be null or empty. The fields stay public and writable, and the data
    /// contract serializer creates instances without running this constructor, so the checks hold
    /// only for objects built here.
    /// </summary>
    public SignupInformation(string group, string login, string password, string name, string dongle, string url, string imageUrl, string email, string description)
    {
      if (string.IsNullOrEmpty(group)) throw new ArgumentNullException("group");
      if (string.IsNullOrEmpty(description)) throw new ArgumentNullException("description");
      if (string.IsNullOrEmpty(login)) throw new ArgumentNullException("login");
      if (string.IsNullOrEmpty(password)) throw new ArgumentNullException("password");
      if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
      if (string.IsNullOrEmpty(dongle)) throw new ArgumentNullException("dongle");
      Group = group;
      Login = login;
      Password = password;
      Name = name;
      DongleID = dongle;
      URL = url;
      ImageURL = imageUrl;
      Email = email;
      Description = description;
    }
  }

  //-----------------------------------------------------------

  /// <summary>   
  /// Fault message that indicates that authentication failed.
  /// </summary>
  [DataContract()]
  public class AuthenticationFault : DentalShareFault
  {
    public const string MESSAGE = "Authentication failed";


    /// <summary>
    /// Passes the fixed text to the base, so every instance has the same Message and a null
    /// Details.
    /// </summary>
    public AuthenticationFault()
      : base(MESSAGE)
    { }
  }

  //-----------------------------------------------------------

  /// <summary>
  /// Generic fault message for responses to method calls.
  /// </summary>
  [DataContract()]
  public class DentalShareFault
  {
    /// <summary>
    /// Set by every constructor below, falling back to "(no message)" when no text is available.
    /// </summary>
    [DataMember()]
    public readonly string Message;
    /// <summary>
    /// Null unless an exception was passed in; then it holds that exception's ToString output,
    /// which includes its type, message and stack trace.
    /// </summary>
    [DataMember()]
    public readonly string Details;


    /// <summary>
    /// A null message becomes "(no message)"; Details stays null.
    /// </summary>
    public DentalShareFault(string message)
    {
      Message = (message != null) ? message : "(no message)";
    }


    /// <summary>
    /// Uses the exception's own message, or its full type name when that message is null; a null
    /// exception gives "(no message)" and no Details.
    /// </summary>
    public DentalShareFault(Exception innerException)
    {
      if (innerException != null)
      {
        Message = (innerException.Message != null) ? innerException.Message : innerException.GetType().FullName;
        Details = innerException.ToString();
      }
      else
      {
        Message = "(no message)";
      }
    }


    /// <summary>
    /// Keeps the caller's message even when an exception is given, using the exception only to fill
    /// Details.
    /// </summary>
    public DentalShareFault(string message, Exception innerException)
    {
      Message = (message != null) ? message : "(no message)";
      if (innerException != null) Details = innerException.ToString();
    }


    /// <summary>
    /// object.ToString supplies the runtime type's full name, and ": " plus the message is appended
    /// only when the message is non-empty, e.g. an AuthenticationFault prints
    /// "DentalShareServiceInterface.AuthenticationFault: Authentication failed".
    /// </summary>
    public override string ToString()
    {
      return base.ToString() + (((Message == null) || (Message.Length == 0)) ? "" : (": " + Message));
    }
  }

  //-----------------------------------------------------------

  /// <summary>
  /// Fault message that indicates that the DentalShare server does not respond.
  /// </summary>
  [DataContract()]
  public class ServerUnreachableFault : DentalShareFault
  {
    public const string MESSAGE = "Dentalshare server is unreachable";
    public const string MESSAGE_FMT = "Dentalshare server at {0} is unreachable";


    public ServerUnreachableFault() : base(MESSAGE) { }
    /// <summary>
    /// Inserts the address into MESSAGE_FMT; string.Format writes a null argument as empty text,
    /// leaving a gap in the sentence.
    /// </summary>
    public ServerUnreachableFault(string address) : base(string.Format(MESSAGE_FMT, address)) { }
  }

  //-----------------------------------------------------------

  /// <summary>
  /// Fault message that indicates that the identifier for the resumption or cancellation of an upload job is unknown.
  /// </summary>
  [DataContract]
  public class UnknownJobFault : DentalShareFault
  {
    public const string MESSAGE = "DentalShare job is unknown";
    public const string MESSAGE_FMT = "DentalShare job {0} is unknown";

    public UnknownJobFault() : base(MESSAGE) { }
    /// <summary>
    /// The job id is placed into MESSAGE_FMT, e.g. id "42" gives a message ending in "job 42 is
    /// unknown".
    /// </summary>
    public UnknownJobFault(string jobid) : base(string.Format(MESSAGE_FMT, jobid)) { }
  }

  //-----------------------------------------------------------

  /// <summary>
  /// Fault message that indicates that there was no such property.
  /// </summary>
  [DataContract()]
  public class UnknownPropertyFault : DentalShareFault
  {
    public const string MESSAGE = "Unknown property";


    public UnknownPropertyFault() : base(MESSAGE) { }

    /// <summary>
    /// Replaces the fixed text with the caller's own message; a null message becomes "(no message)"
    /// through the base.
    /// </summary>
    public UnknownPropertyFault(string message) : base(message) { }
  }

  //-----------------------------------------------------------

  /// <summary>
  /// Fault message that indicates that a upload job belongs to another DentalShare account.
  /// </summary>
  /// <remarks>
  /// If an unknown job is given, <see cref="UnknownJobFault"/> applies. If a job ID is valid but it's not for the given user account, then <see cref="WrongUserFault"/> applies.
  /// 
  /// See <see cref="IFileTransfer.ResumeUpload(string, string, string, string)"/> and <see cref="IFileTransfer.CancelUpload(string, string, string, string)"/>.
  /// </remarks>
  [DataContract()]
  public class WrongUserFault : DentalShareFault
  {
    public const string MESSAGE = "Wrong user for this DentalShare job";


    /// <summary>
    /// Carries only the fixed text and no job id, unlike UnknownJobFault.
    /// </summary>
    public WrongUserFault() : base(MESSAGE) { }
  }

  //-----------------------------------------------------------

  /// <summary>
  /// Information about an entry in the local upload queue. 
  /// </summary>
  /// <remarks>
  /// Some fields are not changeable (tag [DataMember()]), while others are (tag [DataMember()] and public get/set properties for C# users).</remarks>
  [DataContract()]
  public class JobInfo : INotifyPropertyChanged
  {
    /// <summary>
    /// Raised only by the mutable properties below; values fixed in the constructor never raise it.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Checked to be non-empty by the constructor, while UploadID may be null or empty.
    /// </summary>
    [DataMember()]
    public readonly string JobKey;
    [DataMember()]
    public readonly string UploadID;
    /// <summary>
    /// These readonly backing fields are serialized directly, so deserialized copies carry them
    /// even though the public properties have no setters.
    /// </summary>
    [DataMember()]
    private readonly string filename;
    [DataMember()]
    private readonly string fullpath;
    [DataMember()]
    private readonly string project;
    [DataMember()]
    private readonly string sender;
    [DataMember()]
    private readonly string recipient;
    [DataMember()]
    private readonly long filetime;
    [DataMember()]
    private readonly long filesize;
    [DataMember()]
    private readonly bool modified;
    [DataMember()]
    private string status;
    [DataMember()]
    private string reason;
    [DataMember()]
    private DateTime? startedAt;
    [DataMember()]
    private DateTime? finishedAt;
    [DataMember()]
    private int retryLevel;
    /// <summary>
    /// Starts at -1 for jobs built by the constructor, until a position is assigned.
    /// </summary>
    [DataMember()]
    private int queuePosition = -1;
    /// <summary>
    /// Serialized together with the job; its numbers change in place, see the Progress setter.
    /// </summary>
    [DataMember()]
    Events.UploadProgress progress;

    private JobInfo() { }

    /// <summary>
    /// jobKey, filename, fullpath, sender and recipient must be non-empty or ArgumentNullException
    /// is thrown; uploadID and project may be null. Status, reason and both times start null,
    /// RetryLevel at 0 and QueuePosition at -1.
    /// </summary>
    public JobInfo(string jobKey, string uploadID, string filename, string fullpath, string project, string sender, string recipient, long filetime, long filesize, bool modified)
    {
      if (string.IsNullOrEmpty(jobKey)) throw new ArgumentNullException("jobKey");
      if (string.IsNullOrEmpty(filename)) throw new ArgumentNullException("filename");
      if (string.IsNullOrEmpty(fullpath)) throw new ArgumentNullException("fullpath");
      if (string.IsNullOrEmpty(sender)) throw new ArgumentNullException("sender");
      if (string.IsNullOrEmpty(recipient)) throw new ArgumentNullException("recipient");

      JobKey = jobKey;
      UploadID = uploadID;
      this.filename = filename;
      this.fullpath = fullpath;
      this.project = project;
      this.sender = sender;
      this.recipient = recipient;
      this.filetime = filetime;
      this.filesize = filesize;
      this.modified = modified;
    }

    /// <summary>
    /// Built from Filename, Status and RetryLevel, which is why the Status and RetryLevel setters
    /// also announce a Summary change. The retry suffix appears only when RetryLevel is above 0,
    /// e.g. status "Failed" with RetryLevel 2 appends ", retry #2".
    /// </summary>
    public string Summary
    {
      get
      {
        if (RetryLevel > 0)
          return string.Format("{0,-32}  ({1}), retry #{2}", Filename, Status, RetryLevel);
        else
          return string.Format("{0,-32}  ({1})", Filename, Status);
      }
    }
    public string Filename { get { return filename; } }
    public string FullPath { get { return fullpath; } }
    public string Project { get { return project; } }
    public string Sender { get { return sender; } }
    public string Recipient { get { return recipient; } }
    /// <summary>
    /// DateTime.FromFileTime turns the stored Windows file time, counted in 100-nanosecond ticks,
    /// into local time and throws for negative values; FileTime returns the raw number.
    /// </summary>
    public DateTime FileDateTime { get { return DateTime.FromFileTime(filetime); } }
    public long FileTime { get { return filetime; } }
    public long FileSize { get { return filesize; } }
    public bool Modified { get { return modified; } }

    public string Status
    {
      get { return status; }
      set
      {
        // Assigning the current value raises nothing; a real change raises Status and then
        // Summary.
        if (status != value)
        {
          status = value;
          OnPropertyChanged("Status");
          OnPropertyChanged("Summary");
        }
      }
    }


    public string Reason
    {
      get { return reason; }
      set
      {
        if (reason != value)
        {
          reason = value;
          OnPropertyChanged("Reason");
        }
      }
    }

    /// <summary>
    /// Null until set; nullable comparison treats two nulls as equal, so clearing an already null
    /// value raises nothing.
    /// </summary>
    public DateTime? StartedAt
    {
      get { return startedAt; }
      set
      {
        if (startedAt != value)
        {
          startedAt = value;
          OnPropertyChanged("StartedAt");
        }
      }
    }


    public DateTime? FinishedAt
    {
      get { return finishedAt; }
      set
      {
        if (finishedAt != value)
        {
          finishedAt = value;
          OnPropertyChanged("FinishedAt");
        }
      }
    }


    public int RetryLevel
    {
      get { return retryLevel; }
      set
      {
        if (retryLevel != value)
        {
          retryLevel = value;
          OnPropertyChanged("RetryLevel");
          OnPropertyChanged("Summary");
        }
      }
    }


    public int QueuePosition
    {
      get { return queuePosition; }
      set
      {
        if (queuePosition != value)
        {
          queuePosition = value;
          OnPropertyChanged("QueuePosition");
        }
      }
    }


    /// <summary>
    /// Unlike the other setters it raises Progress on every assignment, even of the same instance,
    /// so reassigning an UploadProgress whose numbers changed in place still notifies listeners.
    /// </summary>
    public Events.UploadProgress Progress
    {
      get { return progress; }
      set
      {
        progress = value;
        OnPropertyChanged("Progress");
      }
    }

    /// <summary>
    /// Does nothing when no handler is attached; handlers run synchronously on the thread that
    /// called the setter.
    /// </summary>
    protected void OnPropertyChanged(string property)
    {
      if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(property));
    }
  }


  //-----------------------------------------------------------


  /// <summary>
  /// Information about a property on the server. 
  /// </summary>
  [DataContract()]
  public class PropertyInfo
  {
    /// <summary>
    /// Describes a property without its content; the constructor stores the values as given,
    /// without checks.
    /// </summary>
    [DataMember()]
    public string PropertyName { get; set; }
    [DataMember()]
    public DateTime LastChanged { get; set; }
    [DataMember()]
    public string Hash { get; set; }


    public PropertyInfo(string propertyName, DateTime lastChanged, string hash)
    {
      PropertyName = propertyName;
      LastChanged = lastChanged;
      Hash = hash;
    }
  }


  //-----------------------------------------------------------


  /// <summary>
  /// A property on the server, including its content. 
  /// </summary>
  [DataContract()]
  public class Property : PropertyInfo
  {

    /// <summary>
    /// Not set by the constructor, so it stays null until assigned.
    /// </summary>
    [DataMember()]
    public byte[] Content { get; set; }


    public Property(string propertyName, DateTime lastChanged, string hash) : base(propertyName, lastChanged, hash)
    {
    }
  }


  //-----------------------------------------------------------


  /// <summary>
  /// Information about a service. 
  /// </summary>
  [DataContract()]
  public class Service
  {
    /// <summary>
    /// Both values are stored as given, without checks.
    /// </summary>
    [DataMember()]
    public string TechnicalName { get; set; }
    [DataMember()]
    public string Description { get; set; }


    public Service(string technicalName, string description)
    {
      TechnicalName = technicalName;
      Description = description;
    }
  }

  //-----------------------------------------------------------

  /// <summary>
  /// Information about possible upload target users. 
  /// </summary>
  [DataContract()]
  public class TargetUser
  {
    [DataMember()]
    public string UserName { get; set; }
    [DataMember()]
    public string DisplayName { get; set; }
    [DataMember()]
    public string URL { get; set; }
    [DataMember()]
    public string ImgURL { get; set; }
    [DataMember()]
    public string Description { get; set; }
    /// <summary>
    /// Optional in incoming messages, so after deserialization it is null, not empty, when absent;
    /// EmitDefaultValue true writes a null array as an explicit nil element.
    /// </summary>
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public Service[] Services { get; set; }
    [DataMember(IsRequired = false, EmitDefaultValue = true)]
    public PropertyInfo[] PropertyInfo { get; set; }


    /// <summary>
    /// Leaves every member null; values come from the setters or from deserialization.
    /// </summary>
    public TargetUser()
    { }
  }

  //-----------------------------------------------------------

}
