/*
 * Checks the argument rules of the data classes: which constructor arguments are required and in
 * what order they are checked. It also checks how DentalShareFault and its subclasses build
 * Message, Details and ToString. Finally, it checks when JobInfo raises PropertyChanged and how it
 * formats Summary.
 */
using System;
using System.Collections.Generic;
using DentalShareServiceInterface;
using DentalShareServiceInterface.Events;
using Xunit;


namespace DentalShareServiceInterface.Tests
{
  public class SignupInformationTests
  {
    [Fact]
    public void RequiredFieldsAreCheckedInOrder()
    {
      // group, description, login, password, name, dongle: each empty one is named until all are set.
      string[] required = { null, "", null, "", null, "" };
      string[] expected = { "group", "description", "login", "password", "name", "dongle" };
      for (int i = 0; i < expected.Length; i++)
      {
        // required[1] is passed last, as the description. Null and empty are both rejected, which
        // is why the array alternates them.
        ArgumentNullException ex = Assert.Throws<ArgumentNullException>(() => new SignupInformation(required[0], required[2], required[3], required[4], required[5], null, null, null, required[1]));
        Assert.Equal(expected[i], ex.ParamName);
        // Filling the field just reported makes the next pass expect the next name.
        required[i] = "x";
      }
      // Optional fields accept null or empty.
      SignupInformation info = new SignupInformation("g", "l", "p", "n", "d", null, "", null, "desc");
      Assert.Equal(new[] { "g", "l", "p", "n", "d", "desc" }, new[] { info.Group, info.Login, info.Password, info.Name, info.DongleID, info.Description });
    }
  }

  //-----------------------------------------------------------

  public class FaultTests
  {
    /// <summary>
    /// A null Message forces the fault to fall back to the exception's type name.
    /// </summary>
    private class SilentException : Exception
    {
      public override string Message { get { return null; } }
    }


    [Fact]
    public void MessageRules()
    {
      InvalidOperationException boom = new InvalidOperationException("boom");

      // The cast picks the string overload. A null message becomes (no message), and there are no
      // Details.
      DentalShareFault plain = new DentalShareFault((string)null);
      Assert.Equal("(no message)", plain.Message);
      Assert.Null(plain.Details);

      DentalShareFault fromException = new DentalShareFault(boom);
      Assert.Equal("boom", fromException.Message);
      // Details hold the whole ToString of the exception, not only its message.
      Assert.Equal(boom.ToString(), fromException.Details);
      Assert.Equal(typeof(SilentException).FullName, new DentalShareFault(new SilentException()).Message);
      Assert.Equal("(no message)", new DentalShareFault((Exception)null).Message);

      // A given message wins over the exception's message, while Details still come from the
      // exception.
      DentalShareFault both = new DentalShareFault("mine", boom);
      Assert.Equal("mine", both.Message);
      Assert.Contains("boom", both.Details);
      Assert.Equal("(no message)", new DentalShareFault(null, null).Message);
      Assert.Null(new DentalShareFault("mine", null).Details);
    }


    [Fact]
    public void ToStringNamesRuntimeType()
    {
      Assert.Equal("DentalShareServiceInterface.AuthenticationFault: Authentication failed", new AuthenticationFault().ToString());
      // An empty message leaves only the type name, with no colon.
      Assert.Equal("DentalShareServiceInterface.DentalShareFault", new DentalShareFault("").ToString());
    }


    [Fact]
    public void SubclassTexts()
    {
      Assert.Equal("Dentalshare server is unreachable", new ServerUnreachableFault().Message);
      Assert.Equal("Dentalshare server at http://x/ is unreachable", new ServerUnreachableFault("http://x/").Message);
      Assert.Equal("DentalShare job is unknown", new UnknownJobFault().Message);
      Assert.Equal("DentalShare job 42 is unknown", new UnknownJobFault("42").Message);
      Assert.Equal("Unknown property", new UnknownPropertyFault().Message);
      Assert.Equal("no such thing", new UnknownPropertyFault("no such thing").Message);
      // The subclass applies the same null rule as DentalShareFault.
      Assert.Equal("(no message)", new UnknownPropertyFault(null).Message);
      Assert.Equal("Wrong user for this DentalShare job", new WrongUserFault().Message);
      Assert.Null(new WrongUserFault().Details);
    }
  }

  //-----------------------------------------------------------

  public class JobInfoTests
  {
    private static JobInfo NewJob()
    {
      // All required strings are set, and the project and the other optional value are null.
      return new JobInfo("key", null, "scan.stl", "/tmp/scan.stl", null, "me", "you", 0L, 10L, false);
    }


    [Fact]
    public void SettersNotifyOnlyOnChange()
    {
      JobInfo job = NewJob();
      List<string> raised = new List<string>();
      job.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

      job.Status = "Failed";
      job.Status = "Failed";
      job.RetryLevel = 2;
      job.RetryLevel = 2;
      job.Reason = "r";
      job.Reason = "r";
      job.StartedAt = null;
      job.FinishedAt = new DateTime(2020, 1, 1);
      job.FinishedAt = new DateTime(2020, 1, 1);
      job.QueuePosition = -1;
      job.QueuePosition = 3;
      UploadProgress progress = new UploadProgress("key", "scan.stl", "/tmp/scan.stl", 10L);
      job.Progress = progress;
      job.Progress = progress;

      // Status and RetryLevel also raise Summary. Setting an equal value raises nothing, and this
      // includes StartedAt null and QueuePosition -1, its default. Progress raises even for the
      // same instance.
      Assert.Equal(new[] { "Status", "Summary", "RetryLevel", "Summary", "Reason", "FinishedAt", "QueuePosition", "Progress", "Progress" }, raised);
    }


    [Fact]
    public void ConstructorChecks()
    {
      // An empty string is rejected just like null.
      Assert.Equal("jobKey", Assert.Throws<ArgumentNullException>(() => new JobInfo("", null, "f", "p", null, "s", "r", 0L, 0L, false)).ParamName);
      Assert.Equal("filename", Assert.Throws<ArgumentNullException>(() => new JobInfo("k", null, null, "p", null, "s", "r", 0L, 0L, false)).ParamName);
      Assert.Equal("fullpath", Assert.Throws<ArgumentNullException>(() => new JobInfo("k", null, "f", "", null, "s", "r", 0L, 0L, false)).ParamName);
      Assert.Equal("sender", Assert.Throws<ArgumentNullException>(() => new JobInfo("k", null, "f", "p", null, null, "r", 0L, 0L, false)).ParamName);
      Assert.Equal("recipient", Assert.Throws<ArgumentNullException>(() => new JobInfo("k", null, "f", "p", null, "s", "", 0L, 0L, false)).ParamName);
      JobInfo job = NewJob();
      // A new job has queue position -1 and no status.
      Assert.Equal(-1, job.QueuePosition);
      Assert.Null(job.Status);
    }


    [Fact]
    public void SummaryShowsRetryOnlyAboveZero()
    {
      JobInfo job = NewJob();
      job.Status = "Failed";
      // The file name is padded to 32 characters, and the retry suffix appears only when
      // RetryLevel is above zero.
      Assert.Equal("scan.stl".PadRight(32) + "  (Failed)", job.Summary);
      job.RetryLevel = 2;
      Assert.Equal("scan.stl".PadRight(32) + "  (Failed), retry #2", job.Summary);
    }
  }
}
