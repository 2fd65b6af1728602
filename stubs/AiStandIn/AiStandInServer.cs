// Stand-in for the AI providers' HTTP APIs (OpenAI and the OpenAI-compatible services, and the Gemini video calls),
// listening on 127.0.0.1 only. Every answer is computed from its request: text from the prompt, JSON that fits the
// request's json_schema or that a text prompt describes in words (distinct values), PNG images drawn from the prompt
// or made from the reference image, and a video container holding a frame made from the image. Unknown models and
// missing keys get provider-style errors.
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ImageSystem.StandIns;

public sealed class AiStandInRequest(string method, string path, string? authorization, string body)
{
    public string Method { get; } = method;
    public string Path { get; } = path;
    public string? Authorization { get; } = authorization;
    public string Body { get; } = body;
}

public sealed class AiStandInServer : IDisposable
{
    public static readonly string[] DefaultModels = ["gpt-4o-mini", "dall-e-3", "text-embedding-3-small"];
    private readonly HttpListener _listener = new();
    private readonly string[] _models;
    private readonly ConcurrentDictionary<string, byte[]> _videos = new();
    private readonly ConcurrentQueue<AiStandInRequest> _requests = new();

    public AiStandInServer(int port = 0, IEnumerable<string>? models = null)
    {
        _models = models?.ToArray() ?? DefaultModels;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    public string BaseUrl { get; }
    public IReadOnlyCollection<AiStandInRequest> Requests => _requests;

    public void Dispose() => _listener.Close();

    private async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) when (!_listener.IsListening) { return; }
            catch (HttpListenerException) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            using var buffer = new MemoryStream();
            context.Request.InputStream.CopyTo(buffer);
            var body = buffer.ToArray();
            var path = context.Request.Url!.AbsolutePath;
            var authorization = context.Request.Headers["Authorization"] ?? context.Request.Headers["x-goog-api-key"];
            _requests.Enqueue(new AiStandInRequest(context.Request.HttpMethod, path, authorization, Encoding.UTF8.GetString(body)));
            while (_requests.Count > 100) _requests.TryDequeue(out _);
            if (path.Contains(":download"))
            {
                // The video id is taken from the path and looked up directly, so an unknown id
                // throws KeyNotFoundException and ends as a 400 from the catch below, where the
                // real file endpoint answers 404 for a missing file.
                Write(response, 200, _videos[path.Split('/').Last().Split(':')[0]], "video/mp4");
                return;
            }
            // Any non-empty bearer value passes, unlike the real APIs, which check the key itself
            // and answer 401 for an invalid one.
            if (string.IsNullOrWhiteSpace(authorization) || authorization.Trim() == "Bearer")
            {
                WriteError(response, 401, "Missing API key. Send it as a bearer token.");
                return;
            }
            var answer = Route(path, body, context.Request.ContentType ?? string.Empty);
            Write(response, 200, Encoding.UTF8.GetBytes(answer.ToJsonString()), "application/json");
        }
        catch (StandInException exception) { WriteError(response, exception.Status, exception.Message); }
        catch (Exception exception) { WriteError(response, 400, exception.Message); }
    }

    private JsonNode Route(string path, byte[] body, string contentType)
    {
        // The list is the fixed set given to the constructor (DefaultModels when none is given),
        // not the models that the key can reach as on the real service.
        if (path.EndsWith("/models", StringComparison.Ordinal))
            return new JsonObject
            {
                ["object"] = "list",
                ["data"] = new JsonArray([.. _models.Select(id => (JsonNode)new JsonObject { ["id"] = id, ["object"] = "model", ["owned_by"] = "stand-in" })])
            };
        if (path.EndsWith("/images/edits", StringComparison.Ordinal))
        {
            var form = ParseMultipart(body, contentType);
            var prompt = Encoding.UTF8.GetString(form["prompt"]);
            CheckModel(Encoding.UTF8.GetString(form["model"]));
            return ImageAnswer(EditImage(form["image"], prompt));
        }
        if (path.Contains("/operations/"))
            return VideoOperation(path);
        var request = JsonNode.Parse(body)!;
        if (path.EndsWith(":predictLongRunning", StringComparison.Ordinal))
            return StartVideo(request);
        var model = request["model"]!.GetValue<string>();
        CheckModel(model);
        // Only prompt and size are read: exactly one image comes back as b64_json, ignoring n and
        // response_format, while OpenAI returns a URL for dall-e models unless response_format is
        // b64_json.
        if (path.EndsWith("/images/generations", StringComparison.Ordinal))
            return ImageAnswer(DrawImage(request["prompt"]!.GetValue<string>(), request["size"]?.GetValue<string>()));
        if (path.EndsWith("/responses", StringComparison.Ordinal))
        {
            var input = request["input"]!;
            var (prompt, image) = input is JsonValue ? (input.GetValue<string>(), null) : ReadParts(input[0]!["content"]!);
            var text = Answer(model, prompt, image, request["text"]?["format"]?["schema"], request["text"]?["format"] is not null);
            return new JsonObject
            {
                ["id"] = "resp_" + Tag(text), ["object"] = "response", ["status"] = "completed", ["model"] = model,
                ["output"] = new JsonArray(new JsonObject
                {
                    ["type"] = "message", ["role"] = "assistant",
                    ["content"] = new JsonArray(new JsonObject { ["type"] = "output_text", ["text"] = text })
                })
            };
        }
        if (path.EndsWith("/chat/completions", StringComparison.Ordinal))
        {
            var user = request["messages"]!.AsArray().Last(message => message!["role"]!.GetValue<string>() == "user")!["content"]!;
            var (prompt, image) = user is JsonValue ? (user.GetValue<string>(), null) : ReadParts(user);
            var text = Answer(model, prompt, image, request["response_format"]?["json_schema"]?["schema"], request["response_format"] is not null);
            // The answer carries no usage or created fields, which the real chat completion object
            // has, and sampling parameters such as temperature or max_tokens are ignored.
            return new JsonObject
            {
                ["id"] = "chatcmpl-" + Tag(text), ["object"] = "chat.completion", ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0, ["finish_reason"] = "stop",
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = text }
                })
            };
        }
        throw new StandInException(404, $"Unknown path {path}.");
    }

    private void CheckModel(string model)
    {
        if (!_models.Contains(model, StringComparer.OrdinalIgnoreCase))
            throw new StandInException(404, $"The model '{model}' does not exist or you do not have access to it.");
    }

    // ---- text ----

    private static (string Prompt, byte[]? Image) ReadParts(JsonNode content)
    {
        var parts = content.AsArray();
        var text = string.Concat(parts.Where(part => part!["text"] is not null).Select(part => part!["text"]!.GetValue<string>()));
        var url = parts.Select(part => part!["image_url"]).FirstOrDefault(value => value is not null);
        var data = url is JsonValue ? url.GetValue<string>() : url?["url"]?.GetValue<string>();
        return (text, data is null ? null : Convert.FromBase64String(data[(data.IndexOf(',') + 1)..]));
    }

    private static string Answer(string model, string prompt, byte[]? image, JsonNode? schema, bool json)
    {
        var context = new FillContext(prompt);
        if (schema is not null) return Fill(schema, "value", context)!.ToJsonString();
        if (SchemaFromWords(prompt) is { } described) return Fill(described, "value", context)!.ToJsonString();
        if (prompt.Contains("JSON array", StringComparison.OrdinalIgnoreCase))
            return new JsonArray([.. Enumerable.Range(1, 3).Select(index => (JsonNode)$"{context.Excerpt} {context.Tag}-{index}")]).ToJsonString();
        var seen = image is null ? string.Empty : $" {DescribeImage(image)}";
        var text = $"{model} answer to: {context.Excerpt}.{seen}";
        return json ? new JsonObject { ["text"] = text }.ToJsonString() : text;
    }

    private sealed class FillContext(string prompt)
    {
        public string Prompt { get; } = prompt;
        public string Tag { get; } = AiStandInServer.Tag(prompt);
        public string Excerpt { get; } = new string(prompt.Split('\n').First(line => line.Trim().Length > 0).Trim().Take(100).ToArray());
        public int Sequence;
    }

    private static JsonNode? Fill(JsonNode schema, string name, FillContext context)
    {
        if (schema["anyOf"] is JsonArray choices)
            return Fill(choices.First(choice => choice!["type"]?.GetValue<string>() != "null")!, name, context);
        if (schema["enum"] is JsonArray values) return values[0]!.DeepClone();
        var type = schema["type"] is JsonArray types ? types.Select(item => item!.GetValue<string>()).First(item => item != "null") : schema["type"]?.GetValue<string>() ?? "object";
        var index = ++context.Sequence;
        switch (type)
        {
            case "string":
                if (context.Prompt.IndexOf("empty " + name, StringComparison.OrdinalIgnoreCase) >= 0) return string.Empty;
                if (ChooseFromList(name, context.Prompt) is { } chosen) return chosen;
                if (schema["format"]?.GetValue<string>() == "date-time") return new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero).AddDays(index).ToString("o");
                var title = char.ToUpperInvariant(name[0]) + name[1..];
                if (!(name is "name" or "title" or "topic" || name.EndsWith("Name", StringComparison.Ordinal) || name.EndsWith("Topic", StringComparison.Ordinal)))
                    return $"{title} {index} for {context.Excerpt}";
                // A name that the prompt already holds (an existing name it lists) is passed over.
                while (context.Prompt.IndexOf($"{title} {context.Tag}-{index}", StringComparison.OrdinalIgnoreCase) >= 0) index = ++context.Sequence;
                return $"{title} {context.Tag}-{index}";
            case "integer": return index;
            case "number": return index + 0.5;
            case "boolean": return index % 2 == 1;
            case "array":
                // One item per index the prompt lists for an "...Index" property, else the count the prompt asks for, else three.
                var items = schema["items"] ?? new JsonObject();
                var indexProperty = (items["properties"] as JsonObject)?.Select(property => property.Key)
                    .FirstOrDefault(key => key.EndsWith("Index", StringComparison.Ordinal));
                var indexes = indexProperty is null ? [] : Regex.Matches(context.Prompt, $"\"{indexProperty}\":(\\d+)")
                    .Cast<Match>().Select(match => int.Parse(match.Groups[1].Value)).Distinct().ToArray();
                var count = schema["minItems"] is JsonValue minimum ? minimum.GetValue<int>()
                    : Regex.Match(context.Prompt, $"'{name}' array with exactly (\\d+)", RegexOptions.IgnoreCase) is { Success: true } named
                    ? int.Parse(named.Groups[1].Value)
                    : name == "value" && Regex.Match(context.Prompt, @"\bexactly (\d+)\b") is { Success: true } exact ? int.Parse(exact.Groups[1].Value) : 3;
                return new JsonArray([.. Enumerable.Range(0, indexes.Length > 0 ? indexes.Length : count).Select(position =>
                {
                    var item = Fill(items, name.TrimEnd('s'), context);
                    if (indexes.Length > 0) item![indexProperty!] = indexes[position];
                    return item;
                })]);
            default:
                var result = new JsonObject();
                if (schema["properties"] is JsonObject properties)
                    foreach (var property in properties)
                        result[property.Key] = Fill(property.Value!, property.Key, context);
                return result;
        }
    }

    // ---- JSON asked for in words ----

    private static readonly Regex Counted = new(@"\b(\d+) to \d+\b|\bexactly (\d+)\b|\b(\d+|one)-item\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// For a text prompt that asks for JSON in words, a JSON schema read from those words, else null. The items are the
    /// kind that the sentences naming JSON name (a subject of "Each/Every X must/needs ..."), with the fields listed after
    /// "must have", "needs", "contain", "include", "containing" or "with" in those sentences and in the kind's own; a field
    /// naming another kind is a list of that kind; "N to M" (the lower bound), "exactly N" or "one-item" is a count and
    /// "exactly from: a, b" the choices of a field.
    /// </summary>
    private static JsonObject? SchemaFromWords(string prompt)
    {
        var clauses = Regex.Split(prompt, @"(?<=[.;])\s+|(?=\b(?:each|every)\s)", RegexOptions.IgnoreCase);
        var kinds = new Dictionary<string, List<string>>();
        foreach (var clause in clauses)
        {
            var subject = Regex.Match(clause, @"^(?:each|every)\s+(?:\w+\s+)??(\w+)(?:\s+and\s+(\w+))?(?=\s+(?:must|needs?)\b)", RegexOptions.IgnoreCase);
            foreach (var word in new[] { subject.Groups[1], subject.Groups[2] }.Where(group => group.Success).Select(group => Singular(group.Value)))
                (kinds.TryGetValue(word, out var texts) ? texts : kinds[word] = []).Add(clause[subject.Length..]);
        }
        var asking = clauses.Where(clause => clause.Contains("JSON")).ToArray();
        if (asking.Length == 0) return null;
        var kind = asking.SelectMany(clause => Regex.Matches(clause, @"\w+").Cast<Match>()).Select(word => Singular(word.Value)).FirstOrDefault(kinds.ContainsKey);
        var items = DescribeObject(kind is null ? asking : [.. kinds[kind], .. asking], kind, kinds, 0);
        if (((JsonObject)items["properties"]!).Count == 0) return null;
        var schema = new JsonObject { ["type"] = "array", ["items"] = items };
        if ((CountIn(string.Concat(asking)) ?? CountIn(prompt)) is int count) schema["minItems"] = count;
        return schema;
    }

    private static JsonObject DescribeObject(IEnumerable<string> texts, string? self, Dictionary<string, List<string>> kinds, int depth)
    {
        var properties = new JsonObject();
        foreach (var text in texts)
        {
            var list = Regex.Match(text, @"\b(?:must have|needs?|contains?|containing|includes?|with)\b\s*(.*)", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value;
            var choice = Regex.Match(list, @"^(.*?)\bexactly from:\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string? field = null;
            foreach (var piece in Regex.Split(choice.Success ? choice.Groups[1].Value : list, @",\s*(?:and\s+)?|\s+and\s+"))
            {
                var words = Regex.Matches(piece, @"[A-Za-z]\w*").Cast<Match>().Select(word => word.Value).ToArray();
                var nested = words.Select(Singular).FirstOrDefault(kinds.ContainsKey);
                if (nested is not null && nested == self) continue;
                if (nested is not null && depth < 3)
                {
                    var array = new JsonObject { ["type"] = "array", ["items"] = DescribeObject(kinds[nested], nested, kinds, depth + 1) };
                    if (CountIn(piece) is int count) array["minItems"] = count;
                    properties[Plural(nested)] ??= array;
                }
                // The identifier of a piece: its camelCase word, else its last word ("a useful description").
                else if ((words.FirstOrDefault(word => char.IsLower(word[0]) && word.Any(char.IsUpper)) ?? words.LastOrDefault()) is { } name && char.IsLower(name[0]))
                    properties[field = name] ??= new JsonObject { ["type"] = "string" };
            }
            if (choice.Success && field is not null)
                properties[field] = new JsonObject { ["enum"] = new JsonArray([.. choice.Groups[2].Value.Split(',').Select(value => (JsonNode)value.Trim(' ', '.'))]) };
        }
        return new JsonObject { ["type"] = "object", ["properties"] = properties };
    }

    private static int? CountIn(string text) => Counted.Match(text) is { Success: true } match
        ? match.Groups[3].Value == "one" ? 1 : int.Parse(match.Groups[1].Value + match.Groups[2].Value + match.Groups[3].Value)
        : null;

    private static string Singular(string word)
    {
        word = word.ToLowerInvariant();
        return word == "children" ? "child" : word.EndsWith("ies") ? word[..^3] + "y" : word.EndsWith("s") ? word[..^1] : word;
    }

    private static string Plural(string word) => word == "child" ? "children" : word.EndsWith("y") ? word[..^1] + "ies" : word + "s";

    /// <summary>For a property such as defaultStyle, the first name of the prompt's list of styles ("Styles":[{"Name":...}] or "from: A, B").</summary>
    private static string? ChooseFromList(string property, string prompt)
    {
        var word = Regex.Match(property, "[A-Z][a-z]+$").Value;
        if (word.Length == 0) return null;
        var list = Regex.Match(prompt, $"\"{word}s\":\\[[^\\]]*?\"Name\":\"([^\"]+)\"", RegexOptions.IgnoreCase);
        if (list.Success) return list.Groups[1].Value;
        var plain = Regex.Match(prompt, $"{property} selected exactly from: ([^,.]+)", RegexOptions.IgnoreCase);
        return plain.Success ? plain.Groups[1].Value.Trim() : null;
    }

    // ---- images and video ----

    private static JsonObject ImageAnswer(byte[] png) => new()
    {
        ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        ["data"] = new JsonArray(new JsonObject { ["b64_json"] = Convert.ToBase64String(png) })
    };

    private static byte[] DrawImage(string prompt, string? size)
    {
        var parts = (size ?? "1024x1024").Split('x');
        int width = int.Parse(parts[0]), height = int.Parse(parts[1]);
        // The image is scaled so its longer side is 128 pixels, unlike the real API, which returns
        // the requested size: "1024x1024" gives 128x128 and "1792x1024" gives 128x73.
        var scale = 128d / Math.Max(width, height);
        using var bitmap = new Bitmap(Math.Max(1, (int)(width * scale)), Math.Max(1, (int)(height * scale)));
        var hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(prompt));
        using (var graphics = Graphics.FromImage(bitmap))
        using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
            Color.FromArgb(hash[0], hash[1], hash[2]), Color.FromArgb(hash[3], hash[4], hash[5]), hash[6] * 360f / 256))
            graphics.FillRectangle(brush, 0, 0, bitmap.Width, bitmap.Height);
        return Png(bitmap);
    }

    private static byte[] EditImage(byte[] source, string prompt)
    {
        using var stream = new MemoryStream(source);
        using var original = Image.FromStream(stream);
        // Edits are shrunk to at most 256 pixels on the longer side and only tinted, and any mask
        // part of the form is never read, while the real edit returns an image of the requested
        // size.
        var scale = Math.Min(1d, 256d / Math.Max(original.Width, original.Height));
        using var bitmap = new Bitmap(Math.Max(1, (int)(original.Width * scale)), Math.Max(1, (int)(original.Height * scale)));
        var hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(prompt));
        using (var graphics = Graphics.FromImage(bitmap))
        using (var tint = new SolidBrush(Color.FromArgb(96, hash[0], hash[1], hash[2])))
        {
            graphics.DrawImage(original, 0, 0, bitmap.Width, bitmap.Height);
            graphics.FillRectangle(tint, 0, 0, bitmap.Width, bitmap.Height);
        }
        return Png(bitmap);
    }

    private static string DescribeImage(byte[] image)
    {
        using var stream = new MemoryStream(image);
        using var decoded = Image.FromStream(stream);
        return $"The attached image is {decoded.Width}x{decoded.Height} pixels.";
    }

    private static byte[] Png(Bitmap bitmap)
    {
        using var output = new MemoryStream();
        bitmap.Save(output, ImageFormat.Png);
        return output.ToArray();
    }

    private JsonNode StartVideo(JsonNode request)
    {
        var instance = request["instances"]![0]!;
        var prompt = instance["prompt"]!.GetValue<string>();
        var image = instance["image"]?["bytesBase64Encoded"]?.GetValue<string>();
        var frame = image is null ? DrawImage(prompt, "1280x720") : EditImage(Convert.FromBase64String(image), prompt);
        var id = Tag(request.ToJsonString());
        // An ISO base media file: an 'ftyp' box, then an 'mdat' box holding the frame.
        var video = Box("ftyp", Encoding.ASCII.GetBytes("isom\0\0\u0002\0isommp41")).Concat(Box("mdat", frame)).ToArray();
        _videos[id] = video;
        return new JsonObject { ["name"] = "operations/" + id };
    }

    private JsonNode VideoOperation(string path)
    {
        var id = path.Split('/').Last();
        if (!_videos.ContainsKey(id)) throw new StandInException(404, $"Operation {id} was not found.");
        var root = path[..path.IndexOf("/operations/", StringComparison.Ordinal)];
        // The operation reports done on the first poll, while a real long-running operation
        // answers done false until the video is finished.
        return new JsonObject
        {
            ["name"] = "operations/" + id,
            ["done"] = true,
            ["response"] = new JsonObject
            {
                ["generateVideoResponse"] = new JsonObject
                {
                    ["generatedSamples"] = new JsonArray(new JsonObject { ["video"] = new JsonObject { ["uri"] = $"{BaseUrl}{root}/files/{id}:download" } })
                }
            }
        };
    }

    private static byte[] Box(string type, byte[] content)
    {
        var length = BitConverter.GetBytes(8 + content.Length);
        Array.Reverse(length);
        return [.. length, .. Encoding.ASCII.GetBytes(type), .. content];
    }

    // ---- plumbing ----

    private static string Tag(string text) =>
        string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text)).Take(3).Select(value => value.ToString("x2")));

    private static Dictionary<string, byte[]> ParseMultipart(byte[] body, string contentType)
    {
        var boundary = Encoding.ASCII.GetBytes("--" + contentType.Split(["boundary="], StringSplitOptions.None)[1].Trim('"'));
        var parts = new Dictionary<string, byte[]>();
        var start = IndexOf(body, boundary, 0);
        while (start >= 0)
        {
            var next = IndexOf(body, boundary, start + boundary.Length);
            if (next < 0) break;
            var headerEnd = IndexOf(body, "\r\n\r\n"u8.ToArray(), start);
            var headers = Encoding.UTF8.GetString(body, start, headerEnd - start);
            var name = headers.Split(["name="], StringSplitOptions.None)[1].Split(';', '\r')[0].Trim('"');
            parts[name] = body.Skip(headerEnd + 4).Take(next - 2 - headerEnd - 4).ToArray();
            start = next;
        }
        return parts;
    }

    private static int IndexOf(byte[] data, byte[] pattern, int from)
    {
        for (var i = from; i <= data.Length - pattern.Length; i++)
            if (data.AsSpan(i, pattern.Length).SequenceEqual(pattern)) return i;
        return -1;
    }

    private static void Write(HttpListenerResponse response, int status, byte[] content, string contentType)
    {
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = content.Length;
        response.OutputStream.Write(content, 0, content.Length);
        response.Close();
    }

    private static void WriteError(HttpListenerResponse response, int status, string message) =>
        Write(response, status, Encoding.UTF8.GetBytes(new JsonObject { ["error"] = new JsonObject { ["message"] = message, ["code"] = status } }.ToJsonString()), "application/json");

    private sealed class StandInException(int status, string message) : Exception(message)
    {
        public int Status { get; } = status;
    }
}
