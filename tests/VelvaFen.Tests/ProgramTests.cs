using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VelvaFen.Tests
{
  // One class, so the tests never run in parallel: the stand-in hub's port 3000 is fixed.
  public class ProgramTests
  {
    /// <summary>
    /// The working directory is the test output folder, so the bare dll names resolve there.
    /// ArgumentList keeps each argument whole even when a temp path holds spaces.
    /// </summary>
    private static Process Start(params string[] args)
    {
      var info = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
      foreach (string arg in args)
      {
        info.ArgumentList.Add(arg);
      }
      return Process.Start(info);
    }

    /// <summary>
    /// Standard output is read to the end before WaitForExit, so a child that fills the pipe cannot
    /// block the wait.
    /// </summary>
    private static string Run(params string[] args)
    {
      using (Process process = Start(new[] { "velvafen.dll" }.Concat(args).ToArray()))
      {
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
      }
    }

    private static string RunWithHub(string site)
    {
      using (Process hub = Start("RatesHub.dll"))
      {
        // The stand-in prints its first line once it listens.
        hub.StandardOutput.ReadLine();
        try
        {
          return Run("path=" + site);
        }
        finally
        {
          // Killing in finally frees port 3000 even when the velvafen run throws, and waiting for
          // exit lets the next test start its own hub.
          hub.Kill();
          hub.WaitForExit();
        }
      }
    }

    /// <summary>
    /// Each of the four setup files holds a two-element array, so those uploads are expected with
    /// two items. The single site id object is expected to reach /property as one item.
    /// </summary>
    private static string MakeSite()
    {
      string site = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
      Directory.CreateDirectory(Path.Combine(site, "log"));
      Directory.CreateDirectory(Path.Combine(site, "cm-setup"));
      Directory.CreateDirectory(Path.Combine(site, "sync"));
      File.WriteAllText(Path.Combine(site, "cm-setup", "satin-site-id.json"), "{\"id\":7}");
      foreach (string name in new[] { "satin-rates.json", "satin-room-types-online.json", "cm-rates.json", "calendar.json" })
      {
        File.WriteAllText(Path.Combine(site, "cm-setup", name), "[{\"a\":1},{\"a\":2}]");
      }
      return site;
    }

    private static string Read(string site, string path)
    {
      return File.ReadAllText(Path.Combine(site, path));
    }

    [Fact]
    public void MissingOrUnknownPathPrintsThePathMessage()
    {
      // Both no argument and a path that does not exist must give the same message.
      Assert.Contains("'path' argument is missing", Run());
      Assert.Contains("'path' argument is missing", Run("path=" + Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())));
    }

    [Fact]
    public void FirstRunUploadsSetupSendsNewestSyncFilesAndArchives()
    {
      string site = MakeSite();
      string sync = Path.Combine(site, "sync");
      string[] names = { "bookings-old.json", "bookings-new.json", "room-types-online-1.json", "cm-rates-1.json", "out-of-order-1.json", "calendar-1.json", "notes.txt" };
      foreach (string name in names)
      {
        File.WriteAllText(Path.Combine(sync, name), "{\"x\":1}");
      }
      // The newer bookings file holds three elements and gets a later write time (+2 days against
      // +1). The /bookings answer with three items therefore shows that only the newest file of
      // that kind was sent.
      File.WriteAllText(Path.Combine(sync, "bookings-new.json"), "[1,2,3]");
      File.SetLastWriteTime(Path.Combine(sync, "bookings-old.json"), DateTime.Now.AddDays(1));
      File.SetLastWriteTime(Path.Combine(sync, "bookings-new.json"), DateTime.Now.AddDays(2));

      string output = RunWithHub(site);

      Assert.Contains("{\"endpoint\":\"/property\",\"isSetup\":true,\"items\":1,\"gzip\":false}", output);
      Assert.Contains("{\"endpoint\":\"/rate\",\"isSetup\":true,\"items\":2,\"gzip\":false}", output);
      Assert.Contains("{\"endpoint\":\"/roomType\",\"isSetup\":true,\"items\":2,\"gzip\":false}", output);
      // Of the setup uploads, only the bulk rates one is expected to arrive gzipped.
      Assert.Contains("{\"endpoint\":\"/bulkRates\",\"isSetup\":true,\"items\":2,\"gzip\":true}", output);
      Assert.Contains("{\"endpoint\":\"/availability/calendar/setup\",\"isSetup\":true,\"items\":2,\"gzip\":false}", output);
      Assert.Contains("{\"endpoint\":\"/bookings\",\"isSetup\":false,\"items\":3,\"gzip\":false}", output);
      foreach (string endpoint in new[] { "/roomType", "/bulkRates", "/availability/outOfOrder", "/availability/calendar" })
      {
        Assert.Contains("{\"endpoint\":\"" + endpoint + "\",\"isSetup\":false,\"items\":1,\"gzip\":false}", output);
      }
      JObject meta = JObject.Parse(Read(site, "cm-setup/satin-site-meta.json"));
      // No meta file existed before, so this run must have set all five flags true.
      Assert.Equal(5, meta.Properties().Count(p => p.Value.Value<bool>()));
      Assert.Empty(Directory.GetFiles(sync));
      // Every file ends up in the archive, including notes.txt and the older bookings file that
      // was not sent.
      Assert.Equal(names.OrderBy(n => n), Directory.GetFiles(Path.Combine(sync, "archive")).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void LaterRunSkipsTrueFlagsAndKeepsAFailedStepFalse()
    {
      string site = MakeSite();
      // The first two flags are already true, so velvafen must skip /property and /rate.
      File.WriteAllText(Path.Combine(site, "cm-setup", "satin-site-meta.json"),
        "{\"siteId\":true,\"ratePlans\":true,\"roomTypesOnline\":false,\"availabilitySetup\":false,\"calendarSetup\":false}");
      // The truncated JSON makes the room types step fail before anything is sent. Its flag must
      // stay false, and the parser's exception must be logged, while later steps still run.
      File.WriteAllText(Path.Combine(site, "cm-setup", "satin-room-types-online.json"), "[{");

      string output = RunWithHub(site);

      Assert.DoesNotContain("/property", output);
      Assert.DoesNotContain("\"/rate\"", output);
      Assert.DoesNotContain("/roomType", output);
      Assert.Contains("\"/bulkRates\"", output);
      Assert.Contains("\"/availability/calendar/setup\"", output);
      JObject meta = JObject.Parse(Read(site, "cm-setup/satin-site-meta.json"));
      Assert.False(meta.Value<bool>("roomTypesOnline"));
      Assert.True(meta.Value<bool>("calendarSetup"));
      Assert.Contains("JsonReaderException", Read(site, "log/sync.txt"));
    }

    [Fact]
    public void HubDownLogsTheSyncErrorAndStillArchives()
    {
      string site = MakeSite();
      File.WriteAllText(Path.Combine(site, "cm-setup", "satin-site-meta.json"),
        "{\"siteId\":true,\"ratePlans\":true,\"roomTypesOnline\":true,\"availabilitySetup\":true,\"calendarSetup\":true}");
      File.WriteAllText(Path.Combine(site, "sync", "bookings-1.json"), "[1]");

      // No hub is started, so every POST to localhost:3000 fails.
      Run("path=" + site);

      // The log line must begin with a timestamp in the form year-month-day hours:minutes:seconds
      // and name the unreachable host.
      Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d .*localhost:3000", Read(site, "log/sync.txt"));
      Assert.True(File.Exists(Path.Combine(site, "sync", "archive", "bookings-1.json")));
      Assert.False(File.Exists(Path.Combine(site, "sync", "bookings-1.json")));
    }
  }
}
