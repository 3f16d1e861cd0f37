// Stand-ins for the servers Welvatro's password recovery talks to, which can't be had here:
// Gmail's SMTP server (netDumbster, a fake SMTP server, on 127.0.0.1:2525) and an SMS provider
// (an HTTP gateway on http://127.0.0.1:8025/ that takes any path, GET or POST). Nothing is
// delivered anywhere: every mail is appended to mail.log and every SMS request to sms.log, in
// the folder named as the first argument (stubs/out by default).
using System.Net;
using netDumbster.smtp;

var outDir = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "out");
Directory.CreateDirectory(outDir);
var mailLog = Path.Combine(outDir, "mail.log");
var smsLog = Path.Combine(outDir, "sms.log");

using var smtp = SimpleSmtpServer.Start(2525);
smtp.MessageReceived += (_, e) => File.AppendAllText(mailLog,
    $"--- {DateTime.Now:yyyy-MM-dd HH:mm:ss} to {string.Join(", ", e.Message.ToAddresses.Select(a => a.ToString()))}: {e.Message.Subject}\n{e.Message.MessageParts[0].BodyData}\n");

var gateway = new HttpListener();
gateway.Prefixes.Add("http://127.0.0.1:8025/");
gateway.Start();
Console.WriteLine($"SMTP on 127.0.0.1:2525, SMS gateway on http://127.0.0.1:8025/; recording in {Path.GetFullPath(outDir)}");

while (true)
{
    var context = gateway.GetContext();
    using (var reader = new StreamReader(context.Request.InputStream))
    {
        var body = reader.ReadToEnd();
        File.AppendAllText(smsLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {context.Request.HttpMethod} {WebUtility.UrlDecode(context.Request.RawUrl)} {WebUtility.UrlDecode(body)}\n");
    }
    context.Response.StatusCode = 200;
    context.Response.Close();
}
