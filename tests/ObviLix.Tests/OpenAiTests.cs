/*
 * Runs OpenAiService, ImageGenerationService and PromptService against a local HTTP stub, whose
 * Program is reached through the stub extern alias. xUnit creates one OpenAiStubFixture per test
 * class. It starts the stub on a free loopback port and sets OPENAI_BASE_URL to the stub's /v1/
 * address. Closing the fixture's listener stops the stub when the class is done. The tests check
 * the connection test messages, article binding with token usage and cost, and the pixel size of
 * generated images.
 */
extern alias stub;

using System.Buffers.Binary;
using System.Net;
using ObviLix.Models;
using ObviLix.Services;

namespace ObviLix.Tests;

/// <summary>
/// Starts the OpenAI stand-in on a free loopback port and points the services at it.
/// </summary>
public sealed class OpenAiStubFixture : IDisposable
{
    private readonly HttpListener _listener;

    public OpenAiStubFixture()
    {
        var port = TestSupport.FreePort();
        _listener = stub::OpenAiStub.Program.Start(port);
        // An environment variable applies to the whole process, so every test that runs after this
        // one sees the stub address.
        Environment.SetEnvironmentVariable("OPENAI_BASE_URL", $"http://127.0.0.1:{port}/v1/");
    }

    public void Dispose() => _listener.Close();
}

public sealed class OpenAiTests : IClassFixture<OpenAiStubFixture>
{
    private readonly OpenAiService _openAi = new();

    [Fact]
    public async Task ConnectionTestChecksTheKeyAndTheModel()
    {
        // The arguments are the key, the model and a timeout of 30.
        var ok = await _openAi.TestConnectionAsync("sk-test", "gpt-4.1-mini", 30);
        Assert.True(ok.IsSuccess);
        Assert.Equal("OpenAI API 연결이 정상입니다.", ok.Message);
        Assert.Contains("gpt-image-1", ok.ModelIds);
        // Each model ID the stub reports must be one that CostEstimator can price.
        Assert.Superset(CostEstimator.Models.ToHashSet(), ok.ModelIds.ToHashSet());

        // A model missing from the list still counts as a successful connection, but the message
        // names that model.
        var unlisted = await _openAi.TestConnectionAsync("sk-test", "gpt-unknown", 30);
        Assert.True(unlisted.IsSuccess);
        Assert.Contains("'gpt-unknown' 모델", unlisted.Message);

        var wrongKey = await _openAi.TestConnectionAsync("wrong-key", "gpt-4.1-mini", 30);
        Assert.Equal((false, "API Key가 올바르지 않거나 사용할 수 없습니다."), (wrongKey.IsSuccess, wrongKey.Message));
        // A key made only of whitespace counts as empty.
        Assert.Equal("API Key가 비어 있습니다.", (await _openAi.TestConnectionAsync(" ", "gpt-4.1-mini", 30)).Message);
    }

    [Fact]
    public async Task AiArticleBindsWithUsageAndCost()
    {
        var request = new ArticleGenerationRequest
        {
            Keyword = "수박 효능", Category = "정보글", Length = "보통", Style = "기본",
            PromptProfile = "기본", ImageCount = 2, Model = "gpt-4.1", TimeoutSeconds = 60
        };

        var response = await _openAi.GenerateArticleAsync("sk-test", request, CancellationToken.None);
        Assert.Contains("수박 효능", response.Article.Title);
        Assert.Contains("수박 효능", response.Article.MetaDescription);
        Assert.Contains("수박 효능", response.Article.PlainText);
        // ImageCount 2 gives two images, and ImagePrompt repeats the first image's prompt.
        Assert.Equal(2, response.Article.Images.Count);
        Assert.Equal(response.Article.Images[0].Prompt, response.Article.ImagePrompt);
        Assert.True(response.InputTokens > 0 && response.OutputTokens > 0);
        // The total must be the sum of input and output tokens, and the cost must match
        // CostEstimator for the same counts, so the stated price can't drift from the estimator.
        Assert.Equal(response.InputTokens + response.OutputTokens, response.TotalTokens);
        Assert.Equal(CostEstimator.EstimateUsd("gpt-4.1", response.InputTokens, response.OutputTokens), response.EstimatedUsd);
        Assert.True(response.EstimatedUsd > 0);

        // The same request with an unknown model gets a 404 from the stub. It surfaces as an
        // OpenAiApiException that carries the status and names the model.
        request.Model = "gpt-unknown";
        var error = await Assert.ThrowsAsync<OpenAiApiException>(() => _openAi.GenerateArticleAsync("sk-test", request, CancellationToken.None));
        Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
        Assert.Contains("gpt-unknown", error.Message);
    }

    [Fact]
    public void VeryLongAsksForMoreThanLong()
    {
        var prompt = new PromptService();
        var veryLong = new ArticleGenerationRequest { Keyword = "수박 효능", Length = "아주 길게" };

        // "아주 길게" must allow more output tokens than "길게", and its prompt must state the
        // 18,000~24,000 character target.
        Assert.True(prompt.GetMaximumOutputTokens("아주 길게") > prompt.GetMaximumOutputTokens("길게"));
        Assert.Contains("18,000~24,000 Korean characters", prompt.BuildUserPrompt(veryLong));
    }

    [Theory]
    [InlineData("16:9", 1536, 1024)]
    [InlineData("세로형", 1024, 1536)]
    public async Task ImageHasTheSizeOfItsLabel(string label, int width, int height)
    {
        var png = await new ImageGenerationService().GenerateAsync("sk-test", "수박", label, 60, CancellationToken.None);

        // The bytes 137, 80, 78, 71 begin every PNG file. Width and height are stored big-endian
        // at offsets 16 and 20 in the IHDR chunk, so "16:9" must give 1536×1024 and "세로형"
        // 1024×1536.
        Assert.Equal([137, 80, 78, 71], png[..4]);
        Assert.Equal(width, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
        Assert.Equal(height, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }
}
