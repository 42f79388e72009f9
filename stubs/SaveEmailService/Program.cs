// Stand-in for the archive service's SaveEmail operation: takes the agent's POST, files the message
// once for each To and Cc recipient under the store folder and answers as an automation operation
// that returns a string holding the result JSON.
using System.Net;
using System.Text.Json.Nodes;
using MimeKit;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: SaveEmailService <listen prefix, e.g. http://127.0.0.1:18765/> <store folder>");
    return 2;
}
using (new SaveEmailService.ArchiveService(args[0], args[1]))
{
    Console.WriteLine($"Listening at {args[0]}, filing under {Path.GetFullPath(args[1])}");
    Thread.Sleep(Timeout.Infinite);
}
return 0;

namespace SaveEmailService
{
    public sealed class ArchiveService : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _store;

        public ArchiveService(string prefix, string store)
        {
            _store = store;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(Serve);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                using (HttpListenerResponse response = context.Response)
                    Answer(context.Request, response);
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.HttpMethod != "POST" || request.ContentType != "application/json+nxrequest")
                response.StatusCode = (int)HttpStatusCode.BadRequest;
            else if (!(request.Headers["Authorization"] ?? "").StartsWith("Basic "))
                response.StatusCode = (int)HttpStatusCode.Unauthorized;
            if (response.StatusCode != (int)HttpStatusCode.OK)
            {
                Console.WriteLine($"{request.HttpMethod} {request.Url}: {response.StatusCode}");
                return;
            }

            JsonNode parameters;
            try
            {
                parameters = JsonNode.Parse(request.InputStream)?["params"];
            }
            catch (System.Text.Json.JsonException)
            {
                parameters = null;
            }
            JsonObject result = Save((string)parameters?["textFormat"], (string)parameters?["emailMessage"]);
            Console.WriteLine($"{request.HttpMethod} {request.Url}: saved {result["saved"]}, {result["result"]}");

            JsonObject answer = new JsonObject { ["entity-type"] = "string", ["value"] = result.ToJsonString() };
            byte[] body = System.Text.Encoding.UTF8.GetBytes(answer.ToJsonString());
            response.ContentType = "application/json";
            response.OutputStream.Write(body);
        }

        private JsonObject Save(string textFormat, string emailMessage)
        {
            if (textFormat != "BASE64" || emailMessage == null)
                return NotSaved("expected a BASE64 emailMessage");
            byte[] mime;
            MimeMessage message;
            try
            {
                mime = Convert.FromBase64String(emailMessage);
                if (mime.Length == 0)
                    return NotSaved("empty message");
                message = MimeMessage.Load(new MemoryStream(mime));
            }
            catch (FormatException ex)
            {
                return NotSaved("unreadable message: " + ex.Message);
            }

            string[] recipients = message.To.Mailboxes.Concat(message.Cc.Mailboxes)
                .Select(m => m.Address).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (recipients.Length == 0)
                return NotSaved("no To or Cc recipient");

            string reference = Guid.NewGuid().ToString("N") + ".eml";
            JsonArray saved = new JsonArray();
            foreach (string address in recipients)
            {
                Directory.CreateDirectory(Path.Combine(_store, address));
                string path = Path.Combine(address, reference);
                File.WriteAllBytes(Path.Combine(_store, path), mime);
                saved.Add(path);
            }
            return new JsonObject
            {
                ["saved"] = true,
                ["messageId"] = message.Headers[HeaderId.MessageId],
                ["result"] = $"filed for {recipients.Length} recipient(s)",
                ["savedMessage"] = saved,
                ["amendedSubjectLine"] = $"{message.Subject} [{reference}]".TrimStart(),
            };
        }

        private static JsonObject NotSaved(string why)
        {
            return new JsonObject { ["saved"] = false, ["result"] = why };
        }
    }
}
