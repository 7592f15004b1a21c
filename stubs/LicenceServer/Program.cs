// Stand-in for the maker's licence server, which GartetixXClient.TransferLicenceToServer posts to.
// The real server is not part of these sources. This one listens on the loopback prefix given on its
// command line (e.g. http://127.0.0.1:8765/), logs each request and always refuses it with HTTP 403.
using System;
using System.IO;
using System.Net;

var lListener = new HttpListener();
lListener.Prefixes.Add(args[0]);
lListener.Start();
Console.WriteLine($"Licence server stand-in listening on {args[0]}, refusing every request.");

while (true)
{
    var lContext = lListener.GetContext();
    using (var lReader = new StreamReader(lContext.Request.InputStream))
    {
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {lContext.Request.HttpMethod} {lContext.Request.Url} refused: {lReader.ReadToEnd()}");
    }
    lContext.Response.StatusCode = (int)HttpStatusCode.Forbidden;
    lContext.Response.Close();
}
