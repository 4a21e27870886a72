/*
 * Stand-in for the OpenAI API, for running and testing the program where the real API can't be
 * reached. An HttpListener on 127.0.0.1, at the port given as the first argument, answers the
 * three calls that the program makes: GET /v1/models, POST /v1/responses and
 * POST /v1/images/generations. It is a plain stand-in for a language model, not a writer: the
 * article it returns is built from the request's keyword, and the image is a blank PNG.
 * Start it with `dotnet run --project stubs/OpenAiStub -- 5111` and set
 * OPENAI_BASE_URL=http://127.0.0.1:5111/v1/ for the program.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ObviLix.Services;

namespace OpenAiStub;

public static class Program
{
    private const string ImageModel = "gpt-image-1";
    private static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static async Task Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 5111;
        using var listener = Start(port);
        Console.WriteLine($"OpenAI stand-in: http://127.0.0.1:{port}/v1/");
        await Task.Delay(Timeout.Infinite);
    }

    public static HttpListener Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = ServeAsync(listener);
        return listener;
    }

    private static async Task ServeAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (!listener.IsListening) { return; }
            _ = Task.Run(() => RespondAsync(context));
        }
    }

    private static async Task RespondAsync(HttpListenerContext context)
    {
        var request = context.Request;
        string body;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            body = await reader.ReadToEndAsync();

        var (status, reply) = Answer(request.HttpMethod, request.Url!.AbsolutePath, request.Headers["Authorization"], body);
        var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString(Plain));
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    private static (int Status, JsonNode Reply) Answer(string method, string path, string? authorization, string body)
    {
        // Any header starting with "Bearer sk-" is accepted here, while the real API checks the
        // key itself and answers 401 for an unknown one.
        if (authorization is null || !authorization.StartsWith("Bearer sk-", StringComparison.Ordinal))
            return Error(401, "Incorrect API key provided.");

        try
        {
            // The model list holds only the price-table models plus ImageModel, while the real
            // endpoint lists every model the key can use.
            return (method, path) switch
            {
                ("GET", "/v1/models") => (200, new JsonObject
                {
                    ["object"] = "list",
                    ["data"] = new JsonArray(CostEstimator.Models.Append(ImageModel)
                        .Select(id => (JsonNode)new JsonObject { ["id"] = id, ["object"] = "model" }).ToArray())
                }),
                ("POST", "/v1/responses") => Respond(JsonNode.Parse(body)!),
                ("POST", "/v1/images/generations") => GenerateImage(JsonNode.Parse(body)!),
                _ => Error(404, $"Unknown request: {method} {path}")
            };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or NullReferenceException)
        {
            return Error(400, "Invalid request body: " + ex.Message);
        }
    }

    private static (int, JsonNode) Respond(JsonNode request)
    {
        var model = (string?)request["model"] ?? string.Empty;
        if (!CostEstimator.Models.Contains(model, StringComparer.OrdinalIgnoreCase))
            return Error(404, $"The model `{model}` does not exist or you do not have access to it.");

        var instructions = (string?)request["instructions"] ?? string.Empty;
        var input = (string?)request["input"] ?? string.Empty;
        var maxOutputTokens = (int?)request["max_output_tokens"] ?? int.MaxValue;

        // The reply is a fixed template built around the Keyword line, not model-written text; the
        // instructions only count toward input tokens.
        var keyword = Regex.Match(input, @"^Keyword:\s*(.*?)\s*$", RegexOptions.Multiline).Groups[1].Value;
        var imageCount = int.TryParse(Regex.Match(input, @"Requested image count:\s*(\d+)").Groups[1].Value, out var n) ? n : 0;
        var text = WriteArticle(keyword, imageCount).ToJsonString(Plain);

        // Text past max_output_tokens is cut off, as the real API does.
        var incomplete = text.Length / 4 > maxOutputTokens;
        if (incomplete) text = text[..(maxOutputTokens * 4)];
        // Tokens are estimated as characters divided by four, rounded up (10 characters give 3),
        // while the real API counts with the model's tokenizer.
        var inputTokens = Tokens(instructions) + Tokens(input);
        var outputTokens = Tokens(text);

        return (200, new JsonObject
        {
            ["object"] = "response",
            ["status"] = incomplete ? "incomplete" : "completed",
            ["model"] = model,
            ["output"] = new JsonArray(new JsonObject
            {
                ["type"] = "message",
                ["role"] = "assistant",
                ["content"] = new JsonArray(new JsonObject { ["type"] = "output_text", ["text"] = text })
            }),
            ["usage"] = new JsonObject
            {
                ["input_tokens"] = inputTokens,
                ["output_tokens"] = outputTokens,
                ["total_tokens"] = inputTokens + outputTokens
            }
        });
    }

    private static int Tokens(string text) => (text.Length + 3) / 4;

    /// <summary>
    /// The fields that the program's instructions name, each filled from the keyword.
    /// </summary>
    private static JsonObject WriteArticle(string keyword, int imageCount)
    {
        var title = $"{keyword} 총정리";
        var slug = Regex.Replace(keyword.Trim().ToLowerInvariant(), @"\s+", "-");
        string[] headings = [$"{keyword} 개요", $"{keyword} 확인할 점", "자주 묻는 질문", "마무리"];
        var images = Enumerable.Range(1, imageCount).Select(i => new JsonObject
        {
            ["title"] = $"{keyword} 이미지 {i}",
            ["prompt"] = $"Editorial photo about {keyword}, section {i}",
            ["alt"] = $"{keyword} 이미지 {i}",
            ["filename"] = $"{slug}-{i}.png"
        }).ToArray();

        return new JsonObject
        {
            ["title"] = title,
            ["meta_title"] = title,
            ["meta_description"] = $"{keyword}에 대해 알아야 할 내용을 정리했습니다.",
            ["slug"] = slug,
            ["tags"] = $"{keyword}, {keyword} 정리, {keyword} 방법",
            ["html"] = $"<h1>{WebUtility.HtmlEncode(title)}</h1>" + string.Concat(headings.Select(h =>
                $"<h2>{WebUtility.HtmlEncode(h)}</h2><p>{WebUtility.HtmlEncode(keyword)}</p>")),
            ["plain_text"] = title + "\n\n" + string.Concat(headings.Select(h => $"{h}\n\n{keyword}\n\n")).TrimEnd(),
            ["image_title"] = (string?)images.FirstOrDefault()?["title"] ?? string.Empty,
            ["image_prompt"] = (string?)images.FirstOrDefault()?["prompt"] ?? string.Empty,
            ["image_alt"] = (string?)images.FirstOrDefault()?["alt"] ?? string.Empty,
            ["image_filename"] = (string?)images.FirstOrDefault()?["filename"] ?? string.Empty,
            ["images"] = new JsonArray(images)
        };
    }

    private static (int, JsonNode) GenerateImage(JsonNode request)
    {
        // Any width and height of two to four digits is accepted and becomes the PNG's size, while
        // the real API accepts only a fixed list of sizes.
        var size = Regex.Match((string?)request["size"] ?? "1024x1024", @"^(\d{2,4})x(\d{2,4})$");
        if (!size.Success || string.IsNullOrWhiteSpace((string?)request["prompt"]))
            return Error(400, "A prompt and a size such as 1024x1024 are required.");

        var png = BlankPng(int.Parse(size.Groups[1].Value), int.Parse(size.Groups[2].Value));
        return (200, new JsonObject
        {
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["data"] = new JsonArray(new JsonObject { ["b64_json"] = Convert.ToBase64String(png) })
        });
    }

    /// <summary>
    /// Errors here carry only a message, while the real API's error object also has type, param and
    /// code.
    /// </summary>
    private static (int, JsonNode) Error(int status, string message) =>
        (status, new JsonObject { ["error"] = new JsonObject { ["message"] = message } });

    /// <summary>
    /// A white 8-bit greyscale PNG: signature, IHDR, one zlib IDAT and IEND.
    /// </summary>
    private static byte[] BlankPng(int width, int height)
    {
        var rows = new byte[(width + 1) * height];
        Array.Fill(rows, (byte)255);
        for (var y = 0; y < height; y++) rows[y * (width + 1)] = 0;

        var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(rows);

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;

        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        WriteChunk(png, "IHDR", header);
        WriteChunk(png, "IDAT", pixels.ToArray());
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream png, string type, byte[] data)
    {
        var chunk = new byte[4 + data.Length];
        Encoding.ASCII.GetBytes(type, chunk);
        data.CopyTo(chunk, 4);
        var number = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(chunk);
        BinaryPrimitives.WriteUInt32BigEndian(number, Crc32(chunk));
        png.Write(number);
    }

    private static uint Crc32(byte[] bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
