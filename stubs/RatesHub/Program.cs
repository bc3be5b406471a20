// Stand-in for the rates hub API, which can't be had here. It answers velvafen's POSTs on
// http://localhost:3000/ with what it read from each request.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace RatesHub
{
  class Program
  {
    static readonly string[] Endpoints = { "/property", "/rate", "/roomType", "/bulkRates", "/availability/calendar/setup",
      "/bookings", "/availability/calendar", "/availability/outOfOrder" };

    static void Main()
    {
      var listener = new HttpListener();
      listener.Prefixes.Add("http://localhost:3000/");
      listener.Start();
      Console.WriteLine("Rates hub stand-in listening on http://localhost:3000/");
      while (true)
      {
        HttpListenerContext context = listener.GetContext();
        string path = context.Request.Url.AbsolutePath;
        int status = 404;
        string answer = "{\"error\":\"not found\"}";
        if (context.Request.HttpMethod == "POST" && Endpoints.Contains(path))
        {
          bool gzip = context.Request.Headers["Content-Encoding"] == "gzip";
          Stream body = gzip ? new GZipStream(context.Request.InputStream, CompressionMode.Decompress) : context.Request.InputStream;
          status = 400;
          answer = "{\"error\":\"expected {\\\"data\\\":[...],\\\"isSetup\\\":bool}\"}";
          try
          {
            JsonObject json = JsonNode.Parse(new StreamReader(body).ReadToEnd()).AsObject();
            if (json["data"] is JsonArray data && json["isSetup"] is JsonValue isSetup && isSetup.TryGetValue(out bool setup))
            {
              status = 200;
              answer = new JsonObject { ["endpoint"] = path, ["isSetup"] = setup, ["items"] = data.Count, ["gzip"] = gzip }.ToJsonString();
            }
          }
          catch (Exception)
          {
          }
        }
        Console.WriteLine("{0} {1} {2} {3}", context.Request.HttpMethod, path, status, answer);
        byte[] bytes = Encoding.UTF8.GetBytes(answer);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
      }
    }
  }
}
