// Stand-in for the archive service's SaveEmail operation: takes the agent's POST, files the message
// once for each To and Cc recipient under the store folder and answers as an automation operation
// that returns a string holding the result JSON.
using System.Text.Json.Nodes;
using MimeKit;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: SaveEmailService <listen address, e.g. http://127.0.0.1:18765/> <store folder>");
    return 2;
}
Console.WriteLine($"Listening at {args[0]}, filing under {Path.GetFullPath(args[1])}");
new SaveEmailService.ArchiveService(args[1]).Build(args[0]).Run();
return 0;

namespace SaveEmailService
{
    public sealed class ArchiveService
    {
        private readonly string _store;

        public ArchiveService(string store)
        {
            _store = store;
        }

        /// <summary>The web application that answers POSTs to any operation path at the address.</summary>
        public WebApplication Build(string address)
        {
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            WebApplication app = builder.Build();
            app.Urls.Add(address);
            app.MapPost("/{**operation}", Answer);
            return app;
        }

        private async Task<IResult> Answer(HttpRequest request)
        {
            if (!request.Headers.Authorization.ToString().StartsWith("Basic "))
                return Rejected(request, StatusCodes.Status401Unauthorized);
            if (request.ContentType != "application/json+nxrequest")
                return Rejected(request, StatusCodes.Status400BadRequest);

            JsonNode parameters;
            try
            {
                parameters = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync())?["params"];
            }
            catch (System.Text.Json.JsonException)
            {
                parameters = null;
            }
            JsonObject result = Save((string)parameters?["textFormat"], (string)parameters?["emailMessage"]);
            Console.WriteLine($"POST {request.Path}: saved {result["saved"]}, {result["result"]}");

            JsonObject answer = new JsonObject { ["entity-type"] = "string", ["value"] = result.ToJsonString() };
            return Results.Text(answer.ToJsonString(), "application/json");
        }

        private static IResult Rejected(HttpRequest request, int status)
        {
            Console.WriteLine($"POST {request.Path}: rejected with {status}");
            return Results.StatusCode(status);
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
