// Stand-in for the MireZo proxy's endpoint, which is not on these machines: listens on port 7999 of
// this machine, prints the parameters of each nonmirezologin.xml request on one line, answers 200.
using System;
using System.Linq;
using System.Net;

var listener = new HttpListener();
listener.Prefixes.Add("http://localhost:7999/");
listener.Start();
Console.WriteLine("MireZo proxy stand-in listening on http://localhost:7999/");
while (true)
{
    HttpListenerContext context = listener.GetContext();
    var query = context.Request.QueryString;
    if (context.Request.Url.AbsolutePath == "/nonmirezologin.xml")
        Console.WriteLine("nonmirezologin: " + string.Join(" ", query.AllKeys.Select(key => key + "=" + query[key])));
    context.Response.StatusCode = 200;
    context.Response.Close();
}
