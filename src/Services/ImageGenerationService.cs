/*
 * Sends a text prompt to the OpenAI image generation endpoint and returns the decoded image bytes.
 * The single method builds its own client, maps the size label to a pixel size, posts a JSON body,
 * and turns an error status or an empty base64 payload into an exception.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ObviLix.Services;

public sealed class ImageGenerationService
{
    public async Task<byte[]> GenerateAsync(
        string apiKey,
        string prompt,
        string size,
        int timeoutSeconds,
        CancellationToken cancellationToken)
    {
        using var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds, 30, 600))
        };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());

        // "4:3" gets the same landscape size as "16:9", and any unlisted label, including null,
        // falls through to the square size.
        var imageSize = size switch
        {
            "16:9" => "1536x1024",
            "4:3" => "1536x1024",
            "세로형" => "1024x1536",
            _ => "1024x1024"
        };

        var body = new
        {
            model = "gpt-image-1",
            prompt,
            size = imageSize,
            quality = "medium"
        };

        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await client.PostAsync(OpenAiService.BaseUrl + "images/generations", content, cancellationToken);
        var responseText = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException("이미지 생성 실패: " + responseText);

        using var doc = JsonDocument.Parse(responseText);
        // Only the first image is read, and a missing data or b64_json property makes GetProperty
        // throw before the blank check below.
        var base64 = doc.RootElement
            .GetProperty("data")[0]
            .GetProperty("b64_json")
            .GetString();

        if (string.IsNullOrWhiteSpace(base64))
            throw new InvalidDataException("이미지 데이터를 받지 못했습니다.");

        return Convert.FromBase64String(base64);
    }
}
