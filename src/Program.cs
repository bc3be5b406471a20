/*
 * Pushes a property's local JSON exports to a rates API over HTTP. Main reads the root folder from
 * a "path=" argument and then runs two phases in order. First, CheckSetupAsync sends each one-time
 * setup file listed in cm-setup/satin-site-meta.json whose flag is not yet true. Then GetFiles
 * posts the newest file of each known prefix from the sync folder and moves every top-level file
 * there into sync/archive. Shared static paths, set once in Main, tie the methods together, and
 * most errors are written to log/sync.txt instead of stopping the run.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelvaFen
{
  /// <summary>
  /// Holds one file with the name prefix that FileDetails extracts and the file's last write time.
  /// </summary>
  class FileProp
  {
    public string FilePattern { get; set; }
    public DateTime LastWriteTime { get; set; }
    public FileInfo File { get; set; }
  }
  /// <summary>
  /// Pairs a file with its last write time.
  /// </summary>
  class FileStackProp
  {
    public DateTime RecentWrite { get; set; }
    public FileInfo RecentFile { get; set; }
  }
  class Program
  {
    /// <summary>
    /// Shared by every request; the static constructor sets a five-minute timeout for large
    /// uploads.
    /// </summary>
    private static HttpClient client;


    /// <summary>
    /// Main sets this to the "sync" subfolder of the root path.
    /// </summary>
    private static string SyncPath { get; set; }
    /// <summary>
    /// The root folder from the "path=" argument; setup files, the meta file and the log are all
    /// resolved against it.
    /// </summary>
    private static string SatinPath { get; set; }
    private static readonly string SetupFolder;

    /// <summary>
    /// Parsed from the optional "process=" argument; here it only shows up in log output.
    /// </summary>
    private static int Process { get; set; }

    private static string LogPath { get; set; }
    private static string FileData { get; set; }
    static Program()
    {
      // The subfolder under SatinPath that holds the setup JSON files and satin-site-meta.json.
      SetupFolder = "cm-setup";
      client = new HttpClient
      {
        Timeout = TimeSpan.FromMinutes(5), 
      };

    }

    private static async Task GetAvailabilityData()
    {
      Console.WriteLine(await client.GetStringAsync("/availability"));
    }

    private static async Task GetBookingsData()
    {
      try
      {
        HttpResponseMessage response = await client.GetAsync("bookings");
        string responseBody = response.Content.ReadAsStringAsync().Result;
        Console.WriteLine(responseBody);
      }
      catch(Exception e)
      {
        Console.WriteLine(e.Message.ToString());
      }
    }

     private static async Task SendRates()
    {
      // Shows the payload and waits for Enter before posting it.
      Console.WriteLine(FileData);
      Console.ReadLine();
      HttpResponseMessage response = await client.PostAsync("/availability", new StringContent(FileData, Encoding.UTF8, "application/json"));
      string responseBody = response.Content.ReadAsStringAsync().Result;
      Console.WriteLine(responseBody);

    }

    private static void GetFileData()
    {
      try
      {

        // Records the assembly version and the active paths before reading, so failed runs can be
        // traced in the log.
        var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        WriteLog("velvafen.exe v" + version);
        WriteLog(string.Format("path={0} path={1} process={2}",SyncPath,LogPath,Process));
        if (SyncPath == "")
        {
          throw new Exception("Data file missing");
        }

        // SyncPath is resolved against the current directory; if SyncPath is already absolute,
        // Path.Combine returns it unchanged.
        string data = File.ReadAllText(Path.Combine(Directory.GetCurrentDirectory().ToString(), SyncPath));
        // The file's text is sent as one JSON string value under "fileData", not as parsed JSON.
        FileData = JsonConvert.SerializeObject(new Dictionary<string, string>(){
          {"fileData",data}
        });

      }catch(Exception e)
      {
        WriteLog(e.Message);
        // Any failure ends the process with exit code 1 once the message is logged.
        System.Environment.Exit(1);
      }
    }
    /// <summary>
    /// Takes the leading run of letters and hyphens that ends in a letter, e.g. "cm-rates-01.json"
    /// gives "cm-rates"; a name with no such run gives an empty pattern.
    /// </summary>
    private static FileProp FileDetails(FileInfo file)
    {
      Regex regex = new Regex(@"^[a-zA-Z-]+[a-zA-Z]");
      string name = file.Name;
      return new FileProp
      {
        LastWriteTime = file.LastWriteTime,
        FilePattern = regex.Match(name).ToString(),
        File = file
      };
    }

    public static byte[] CompressString(string data)
    {
        byte[] byteData = Encoding.UTF8.GetBytes(data);

        using (var output = new MemoryStream())
        {
            // The gzip stream must be disposed before ToArray so its final block and footer reach
            // the MemoryStream; reading earlier would give a truncated archive.
            using (var gzip = new GZipStream(output, CompressionMode.Compress))
            {
                gzip.Write(byteData, 0, byteData.Length);
            }
            return output.ToArray();
        }
    }

    /// <summary>
    /// Posts one setup file as {"data": [...], "isSetup": true}. Only after a success status is its
    /// flag set to true in the meta file, so a failed or missing file stays false and is tried
    /// again on the next run. Exceptions are printed and logged but not rethrown, so
    /// CheckSetupAsync goes on to the next property.
    /// </summary>
    private static async Task HandlePropertyAsync(string propertyName, string jsonFilePath, string apiEndPoint)
    {
      try
        {
            JToken token = JToken.Parse(File.ReadAllText(Path.Combine(SatinPath, SetupFolder,jsonFilePath)));
            JArray dataArray;

            // A single object is wrapped in a one-element array, so the API always receives an
            // array under "data".
            if (token is JObject)
            {
                dataArray = new JArray { token };
            }
            else if (token is JArray)
            {
                dataArray = (JArray)token;
            }
            else
            {
                throw new InvalidOperationException("The JSON data is neither an object nor an array.");
            }
          JObject dataToSend = new JObject {["data"] = dataArray,["isSetup"] = true};
          // Uses an absolute URL from GetBaseUrl instead of relying on the client's base address.
          Uri uri = new Uri(GetBaseUrl()+apiEndPoint);
          // The bulk availability setup is sent gzip-compressed, with Content-Encoding set so the
          // server can inflate it; every other property goes through the plain JSON branch below.
          if (propertyName == "availabilitySetup")
          {
            byte[] compressedData = CompressString(dataToSend.ToString());

            using (var content = new ByteArrayContent(compressedData))
            {
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                content.Headers.ContentEncoding.Add("gzip");

                HttpResponseMessage availabilityResponse = await client.PostAsync(uri, content);
                availabilityResponse.EnsureSuccessStatusCode();
                
                // The meta file is read again instead of reusing CheckSetupAsync's copy, so flags
                // written earlier in the same run are kept.
                JObject setupJson = JObject.Parse(File.ReadAllText(Path.Combine(SatinPath, SetupFolder, "satin-site-meta.json")));
                setupJson[propertyName] = true;
                File.WriteAllText(Path.Combine(SatinPath, SetupFolder, "satin-site-meta.json"), setupJson.ToString());
                Console.WriteLine(await availabilityResponse.Content.ReadAsStringAsync());
                
            }
            return;
          }
          
          using (var content = new StringContent(dataToSend.ToString(),Encoding.UTF8,"application/json"))
          {
            HttpResponseMessage response = await client.PostAsync(uri,content);
            response.EnsureSuccessStatusCode();
            JObject setupJson = JObject.Parse(File.ReadAllText(Path.Combine(SatinPath, SetupFolder, "satin-site-meta.json")));
            setupJson[propertyName] = true;
            File.WriteAllText(Path.Combine(SatinPath, SetupFolder, "satin-site-meta.json"), setupJson.ToString());
            Console.WriteLine(await response.Content.ReadAsStringAsync());
            
          }
        }

        catch(Exception e)
        {
          Console.WriteLine(e);
          WriteLog(e.ToString());
        }
    }
    /// <summary>
    /// Runs before GetFiles so that site, rate and room setup reaches the API before routine sync
    /// data.
    /// </summary>
    private static async Task CheckSetupAsync()
    {
      try{
        string filePath = Path.Combine(SatinPath, SetupFolder, "satin-site-meta.json");
        // On first run every flag starts false, so all five setup files are sent.
        if (!File.Exists(filePath))
        {
            JObject jsonStructure = new JObject(
                new JProperty("siteId", false),
                new JProperty("ratePlans", false),
                new JProperty("roomTypesOnline", false),
                new JProperty("availabilitySetup", false),
                new JProperty("calendarSetup",false)
            );

            File.WriteAllText(filePath, jsonStructure.ToString());
        }

        var setupJson = JObject.Parse(File.ReadAllText(filePath));

        // Processed in array order and awaited one by one, so later setup calls can depend on
        // earlier ones, e.g. the site before rate plans.
        var propertiesToCheck = new[] {
        new { Name = "siteId", FileName = "satin-site-id.json", Endpoint = "/property" },
        new { Name = "ratePlans", FileName = "satin-rates.json", Endpoint = "/rate" },
        new { Name = "roomTypesOnline", FileName = "satin-room-types-online.json", Endpoint = "/roomType" },
        new { Name = "availabilitySetup", FileName = "cm-rates.json", Endpoint = "/bulkRates" },
        new { Name = "calendarSetup", FileName = "calendar.json", Endpoint = "/availability/calendar/setup"}
      };

        foreach (var property in propertiesToCheck)
        {
            // A missing key counts the same as false.
            if (!setupJson.TryGetValue(property.Name, out JToken value) || !value.Value<bool>())
            {
                await HandlePropertyAsync(property.Name, property.FileName, property.Endpoint).ConfigureAwait(false);
            }
        }
      }
      catch(Exception e)
      {
        WriteLog(e.Message);
      }
    }



    private static async Task GetFiles()
    {
      try
      {
        // The archive lives inside SyncPath; the top-level-only search below therefore never picks
        // up archived files again.
        string archivePath = Path.Combine(SyncPath, "archive");
        Directory.CreateDirectory(archivePath);

        string[] allFiles = Directory.GetFiles(SyncPath, "*.*", SearchOption.TopDirectoryOnly);

        // Only the newest file per prefix is sent; older files with the same prefix are archived
        // without being posted.
        var recentFiles = GetMostRecentFiles(
            allFiles.Where(f =>
                Path.GetFileName(f).StartsWith("room-types-online") ||
                Path.GetFileName(f).StartsWith("bookings-") ||
                Path.GetFileName(f).StartsWith("cm-rates-") ||
                Path.GetFileName(f).StartsWith("out-of-order-") ||
                Path.GetFileName(f).StartsWith("calendar-")
            ).ToArray(),
            "room-types-online", "bookings-", "out-of-order-", "cm-rates-", "calendar-"
        );

        foreach (var entry in recentFiles.Values)
        {
            // SendDataAsync logs its own failures, so a failed post does not stop the loop or the
            // archiving below.
            await SendDataAsync(entry.Key, entry.Value);
        }

        // Moves every top-level file, including ones with no known prefix, so the next run starts
        // from an empty sync folder.
        foreach (var file in allFiles)
        {
            string fileName = Path.GetFileName(file);
            string destination = Path.Combine(archivePath, fileName);

            // File.Move throws if the target exists, so an archived file of the same name is
            // deleted first and replaced.
            if (File.Exists(destination))
            {
              File.Delete(destination);
            }

            File.Move(file, destination);
        }
      }
      catch(Exception e)
      {
        WriteLog(e.Message);
      }
    }

    /// <summary>
    /// Groups files by the first pattern their name starts with and maps that pattern to (API URL,
    /// newest file path). A pattern with no matching files gets no entry. If anything throws, the
    /// error is logged and null is returned.
    /// </summary>
    private static Dictionary<string, KeyValuePair<string, string>> GetMostRecentFiles(string[] files, params string[] patterns)
    {
      try
      {
        // Every file GetFiles passes in already starts with one of the patterns, so each group key
        // here is a known pattern.
        var groupedFiles = files.GroupBy(f => patterns.FirstOrDefault(p => Path.GetFileName(f).StartsWith(p)));
        var recentFiles = new Dictionary<string, KeyValuePair<string, string>>();

        foreach (var group in groupedFiles)
        {
            string pattern = group.Key;
            string mostRecentFile = group.OrderByDescending(f => File.GetLastWriteTime(f)).FirstOrDefault();

            if (mostRecentFile != null)
            {
                // GetApiUrl throws for any pattern it does not list, which lands in the catch
                // below.
                recentFiles[pattern] = new KeyValuePair<string, string>(GetApiUrl(pattern), mostRecentFile);
            }
        }

        return recentFiles;
      }
      catch(Exception e)
      {
        WriteLog(e.Message);
      }
      return null;
    }

    private static string GetBaseUrl()
    {
        bool isLocal;
        try
        {
          // A missing setting gives null, which converts to false; a value that is not a boolean
          // throws and also falls back to false.
          isLocal = Convert.ToBoolean(ConfigurationManager.AppSettings["isLocal"]);
        }
        catch
        {
          isLocal = false;
        }
        return !isLocal ? "https://api.rates-hub.example" : "http://localhost:3000";

    }
    /// <summary>
    /// Keys must match the prefixes in GetFiles exactly, including "room-types-online" with no
    /// trailing hyphen.
    /// </summary>
    private static string GetApiUrl(string pattern)
    {
      string baseUrl = GetBaseUrl();
        switch (pattern)
        {
            case "bookings-":
                return baseUrl + "/bookings";
            case "cm-rates-":
                return baseUrl + "/bulkRates";
            case "calendar-":
                return baseUrl + "/availability/calendar";
            case "out-of-order-":
                return baseUrl + "/availability/outOfOrder";
            case "room-types-online":
                return baseUrl + "/roomType";
            default:
                throw new Exception("Unknown pattern: " + pattern);
        }
    }

    private static async Task SendDataAsync(string apiUrl, string filePath)
    {
        try
        {
          // A null or empty path is skipped without a request.
          if (string.IsNullOrEmpty(filePath)){ return;}
          JToken token = JToken.Parse(File.ReadAllText(filePath));
          JArray dataArray;

          if (token is JObject)
          {
              dataArray = new JArray { token };
          }
          else if (token is JArray)
          {
              dataArray = (JArray)token;
          }
          else
          {
              throw new InvalidOperationException("The JSON data is neither an object nor an array.");
          }
          // Same payload shape as the setup posts, but flagged isSetup=false to mark routine sync
          // data.
          JObject dataToSend = new JObject {["data"] = dataArray, ["isSetup"] = false};

          using (var content = new StringContent(dataToSend.ToString(), Encoding.UTF8, "application/json"))
          {
            HttpResponseMessage response = await client.PostAsync(apiUrl, content);
            response.EnsureSuccessStatusCode();
            Console.WriteLine(await response.Content.ReadAsStringAsync());
          }
        }
        catch(Exception e)
        {
          WriteLog(e.Message);
        }
    }

    

    /// <summary>
    /// Strings become one timestamped line, and dictionaries become one timestamped line per
    /// key=value pair. Any other type leaves the text empty, so only the separator newlines are
    /// written.
    /// </summary>
    private static void WriteLog(object obj)
    {
      // Written under the root path, so it depends on SatinPath being set before the first call.
      string filePath = Path.Combine(SatinPath, "log/sync.txt");
      string logText = "";
      Type type = obj.GetType();

      if (type == typeof(string))
      {
        logText = string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, obj);
      }
      else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
      {
        // Dictionary case
        foreach (System.Collections.DictionaryEntry entry in (System.Collections.IDictionary)obj)
        {
          logText += string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}={2}\n", DateTime.Now, entry.Key, entry.Value);
        }
      }

      // check if file exists
      if(!File.Exists(filePath))
      {
        using (var sw = File.CreateText(filePath))
        {
          // A new file gets no leading newline; appended entries get one on each side, so entries
          // end up separated by blank lines.
          sw.Write(logText+"\n");
        }
      }
      else
      {
        using (var sw = File.AppendText(filePath))
        {
          sw.Write("\n"+logText+"\n");
        }
      }
    }

    static void Main(string[] args)
    {

      // Arguments are "key=value" pairs. Ones without "=" are skipped, and for "a=b=c" only "b" is
      // kept; a repeated key keeps its last value.
      Dictionary<string, string> parsedArgs = new Dictionary<string, string>();

      // iterate and split arguments into a dictionary
      for (int i = 0; i < args.Length; i++)
      {
        var keyValue = args[i].Split('=');
        if (keyValue.Length < 2) continue;
        parsedArgs[keyValue[0]] = keyValue[1];
      }

      // If the folder does not exist, nothing runs and no log is written, because the log path
      // would depend on it.
      if (parsedArgs.ContainsKey("path") && Directory.Exists(parsedArgs["path"]))
      {

        SatinPath = parsedArgs["path"];
        SyncPath = Path.Combine(parsedArgs["path"], "sync");
        // int.Parse throws on a non-numeric value, and that would end the program here.
        Process = parsedArgs.ContainsKey("process") ? int.Parse(parsedArgs["process"]) : 0;

        // The async phases are blocked on in sequence: setup finishes before any sync file is sent
        // or archived.
        CheckSetupAsync().GetAwaiter().GetResult();
        GetFiles().GetAwaiter().GetResult();
      }
      else
      {
        Console.WriteLine("The 'path' argument is missing. Please provide the 'path' argument and try again.");
      }
    }
  }
}
