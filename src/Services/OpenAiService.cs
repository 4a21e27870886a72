/*
 * Talks to the OpenAI REST API for two jobs: checking that a key works by listing the account's
 * models, and generating an SEO article through the responses endpoint. Each call builds a
 * short-lived HttpClient through CreateClient with the bearer key and a clamped timeout. The
 * article path sends prompts built by PromptService, pulls the model's text out of the response,
 * strips code fences and stray text around the JSON object, deserializes and validates it, then
 * attaches token usage and a cost estimate from CostEstimator. The connection test reports
 * failures as result objects, while generation throws.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ObviLix.Models;

namespace ObviLix.Services;

public sealed class OpenAiService
{
    // OPENAI_BASE_URL (a base ending in /v1/) points the calls at another server, such as a local
    // stand-in; unset, the real API is called.
    internal static readonly string BaseUrl = Environment.GetEnvironmentVariable("OPENAI_BASE_URL") ?? "https://api.openai.com/v1/";
    private static readonly Uri ModelsUri = new(BaseUrl + "models");
    private static readonly Uri ResponsesUri = new(BaseUrl + "responses");
    private readonly PromptService _promptService;

    public OpenAiService()
    {
        _promptService = new PromptService();
    }

    /// <summary>
    /// Returns a result instead of throwing for every failure it catches; a cancellation by the
    /// caller is thrown on. A blank key returns early without any request being sent.
    /// </summary>
    public async Task<ApiTestResult> TestConnectionAsync(
        string apiKey,
        string selectedModel,
        int timeoutSeconds,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
            return ApiTestResult.Fail("API Key가 비어 있습니다.");

        using var client = CreateClient(apiKey, timeoutSeconds);

        try
        {
            using var response = await client.GetAsync(ModelsUri, cancellationToken);
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

            // 401 and 429 get fixed messages. Any other failure status goes to
            // CreateApiErrorMessage, which prefers the API's own error text.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return ApiTestResult.Fail("API Key가 올바르지 않거나 사용할 수 없습니다.");

            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                return ApiTestResult.Fail("요청 한도 또는 API 결제 상태를 확인해 주세요.");

            if (!response.IsSuccessStatusCode)
                return ApiTestResult.Fail(CreateApiErrorMessage(response, responseBody));

            var modelIds = ParseModelIds(responseBody);
            // The model check is skipped when no model is selected or the list came back empty. A
            // missing model is still reported as success, with a warning message. The set ignores
            // case, so "GPT-4O" matches "gpt-4o".
            if (!string.IsNullOrWhiteSpace(selectedModel) &&
                modelIds.Count > 0 &&
                !modelIds.Contains(selectedModel))
            {
                return ApiTestResult.Success(
                    $"API 연결은 정상입니다. 다만 '{selectedModel}' 모델은 계정의 모델 목록에서 확인되지 않았습니다.",
                    modelIds.OrderBy(x => x).ToArray());
            }

            return ApiTestResult.Success(
                "OpenAI API 연결이 정상입니다.",
                modelIds.OrderBy(x => x).ToArray());
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return ApiTestResult.Fail("연결 시간이 초과되었습니다.");
        }
        catch (HttpRequestException ex)
        {
            return ApiTestResult.Fail($"네트워크 연결에 실패했습니다: {ex.Message}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return ApiTestResult.Fail($"연결 테스트 중 오류가 발생했습니다: {ex.Message}");
        }
    }

    /// <summary>
    /// A failed status throws OpenAiApiException carrying the status code. A body that is not the
    /// expected JSON throws from the parse step instead.
    /// </summary>
    public async Task<GenerationResponse> GenerateArticleAsync(
        string apiKey,
        ArticleGenerationRequest request,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new InvalidOperationException("OpenAI API Key가 설정되지 않았습니다.");

        using var client = CreateClient(apiKey, request.TimeoutSeconds);

        var payload = new
        {
            model = request.Model,
            instructions = _promptService.BuildSystemInstructions(),
            input = _promptService.BuildUserPrompt(request),
            max_output_tokens = _promptService.GetMaximumOutputTokens(request.Length)
        };

        var json = JsonSerializer.Serialize(payload);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await client.PostAsync(ResponsesUri, content, cancellationToken);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var message = CreateApiErrorMessage(response, responseBody);
            throw new OpenAiApiException(message, response.StatusCode);
        }

        // The request's model name is passed on so the cost estimate uses that model's prices.
        return ParseGenerationResponse(responseBody, request.Model);
    }

    private static HttpClient CreateClient(string apiKey, int timeoutSeconds)
    {
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds, 15, 600))
        };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ObviLix/1.0");
        return client;
    }

    /// <summary>
    /// Reads the reply text, cuts it down to a JSON object, binds it to SeoArticleResult and
    /// validates it, then adds usage numbers and an estimated cost.
    /// </summary>
    private static GenerationResponse ParseGenerationResponse(string responseJson, string model)
    {
        using var document = JsonDocument.Parse(responseJson);
        var root = document.RootElement;
        var outputText = ExtractOutputText(root);

        if (string.IsNullOrWhiteSpace(outputText))
            throw new InvalidDataException("OpenAI 응답에서 생성된 글을 찾지 못했습니다.");

        // The model's text may wrap the JSON in a code fence or surround it with prose, so it is
        // cleaned before deserializing.
        var jsonText = CleanJson(outputText);
        // Case-insensitive binding lets camelCase keys written by the model fill the PascalCase
        // properties.
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
        var article = JsonSerializer.Deserialize<SeoArticleResult>(jsonText, options);

        if (article is null)
            throw new InvalidDataException("AI 응답을 SEO 글 데이터로 변환하지 못했습니다.");

        article.Validate();

        var inputTokens = 0;
        var outputTokens = 0;
        var totalTokens = 0;

        if (root.TryGetProperty("usage", out var usage))
        {
            inputTokens = GetInt32(usage, "input_tokens");
            outputTokens = GetInt32(usage, "output_tokens");
            totalTokens = GetInt32(usage, "total_tokens");
            // When total_tokens is absent, it is derived, e.g. 1200 input and 800 output give
            // 2000. With no usage block at all, every count stays 0 and the estimate is made from
            // zeros.
            if (totalTokens == 0) totalTokens = inputTokens + outputTokens;
        }

        var estimatedUsd = CostEstimator.EstimateUsd(model, inputTokens, outputTokens);
        return new GenerationResponse(article, inputTokens, outputTokens, totalTokens, estimatedUsd);
    }

    private static string ExtractOutputText(JsonElement root)
    {
        // A top-level output_text string wins. Otherwise every text part of every output item is
        // joined in order, and items without a content array are skipped.
        if (root.TryGetProperty("output_text", out var outputText) &&
            outputText.ValueKind == JsonValueKind.String)
        {
            return outputText.GetString() ?? string.Empty;
        }

        if (!root.TryGetProperty("output", out var output) ||
            output.ValueKind != JsonValueKind.Array)
        {
            return string.Empty;
        }

        var builder = new StringBuilder();

        foreach (var outputItem in output.EnumerateArray())
        {
            if (!outputItem.TryGetProperty("content", out var contentItems) ||
                contentItems.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var contentItem in contentItems.EnumerateArray())
            {
                if (contentItem.TryGetProperty("text", out var text) &&
                    text.ValueKind == JsonValueKind.String)
                {
                    // Parts are appended with no separator, so text split across parts joins back
                    // into one string.
                    builder.Append(text.GetString());
                }
            }
        }

        return builder.ToString();
    }

    private static string CleanJson(string value)
    {
        var result = value.Trim();

        // For "```json\n{...}\n```", the first line is dropped and the text is cut at the last
        // fence. The brace slice then also turns "Here: {\"a\":1} done" into "{\"a\":1}".
        if (result.StartsWith("```", StringComparison.Ordinal))
        {
            var firstNewLine = result.IndexOf('\n');
            if (firstNewLine >= 0)
                result = result[(firstNewLine + 1)..];

            var lastFence = result.LastIndexOf("```", StringComparison.Ordinal);
            if (lastFence >= 0)
                result = result[..lastFence];
        }

        var firstBrace = result.IndexOf('{');
        var lastBrace = result.LastIndexOf('}');
        // Without a { before a }, the trimmed text is returned unchanged and deserialization fails
        // on it.
        if (firstBrace >= 0 && lastBrace > firstBrace)
            result = result[firstBrace..(lastBrace + 1)];

        return result.Trim();
    }

    private static int GetInt32(JsonElement parent, string propertyName)
    {
        // A missing property or one that does not fit an int yields 0.
        return parent.TryGetProperty(propertyName, out var element) &&
               element.TryGetInt32(out var value)
            ? value
            : 0;
    }

    private static string CreateApiErrorMessage(HttpResponseMessage response, string responseBody)
    {
        var apiMessage = TryReadApiErrorMessage(responseBody);
        if (!string.IsNullOrWhiteSpace(apiMessage))
            return $"OpenAI 오류: {apiMessage}";

        // Without a readable error.message, the status is shown as number and reason phrase, such
        // as "500 Internal Server Error".
        return $"OpenAI 응답 오류: {(int)response.StatusCode} {response.ReasonPhrase}";
    }

    private static string? TryReadApiErrorMessage(string responseBody)
    {
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            if (document.RootElement.TryGetProperty("error", out var error) &&
                error.TryGetProperty("message", out var message))
            {
                return message.GetString();
            }
        }
        catch
        {
        }

        return null;
    }

    private static HashSet<string> ParseModelIds(string json)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A body that is not JSON throws here, and TestConnectionAsync reports it through its
        // general catch.
        using var document = JsonDocument.Parse(json);

        if (!document.RootElement.TryGetProperty("data", out var data) ||
            data.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        foreach (var item in data.EnumerateArray())
        {
            if (item.TryGetProperty("id", out var id))
            {
                var value = id.GetString();
                if (!string.IsNullOrWhiteSpace(value))
                    result.Add(value);
            }
        }

        return result;
    }
}

/// <summary>
/// Carries the HTTP status so callers can tell failures apart, such as an invalid key versus a rate
/// limit.
/// </summary>
public sealed class OpenAiApiException : Exception
{
    public OpenAiApiException(string message, HttpStatusCode statusCode) : base(message)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}

/// <summary>
/// ModelIds is never null: failures and successes without models both get an empty array.
/// </summary>
public sealed record ApiTestResult(bool IsSuccess, string Message, IReadOnlyList<string> ModelIds)
{
    public static ApiTestResult Success(string message, IReadOnlyList<string>? modelIds = null)
        => new(true, message, modelIds ?? Array.Empty<string>());

    public static ApiTestResult Fail(string message)
        => new(false, message, Array.Empty<string>());
}
