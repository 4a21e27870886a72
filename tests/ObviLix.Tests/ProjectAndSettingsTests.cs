/*
 * Checks that ProjectService.Save and Load round-trip a project through a JSON file, including the
 * nested article and its images. Also checks that SettingsService never writes the API key in
 * plain text, trims it, clears it when blank, and gives an empty key for data it cannot decrypt.
 */
using ObviLix.Models;
using ObviLix.Services;

namespace ObviLix.Tests;

public sealed class ProjectAndSettingsTests
{
    [Fact]
    public void ProjectSavesAndOpens()
    {
        // Path.GetTempPath follows the TMPDIR variable that TestSupport sets, so this file lands
        // in the test home.
        var path = Path.Combine(Path.GetTempPath(), "project.json");
        var service = new ProjectService();
        service.Save(path, new ProjectData
        {
            Topic = "수박 효능",
            ArticleType = "비교글",
            Length = "길게",
            Style = "친근한 말투",
            Article = new SeoArticleResult { Title = "제목", MetaDescription = "설명", PlainText = "본문", Images = [new() { Prompt = "수박" }] }
        });

        var opened = service.Load(path);
        Assert.Equal(("수박 효능", "비교글", "길게", "친근한 말투"), (opened.Topic, opened.ArticleType, opened.Length, opened.Style));
        Assert.Equal(("제목", "설명", "본문"), (opened.Article.Title, opened.Article.MetaDescription, opened.Article.PlainText));
        Assert.Equal("수박", Assert.Single(opened.Article.Images).Prompt);
    }

    [Fact]
    public void SettingsKeepTheApiKeyProtected()
    {
        var service = new SettingsService();
        // The key is saved trimmed and encrypted, so the plain key must not appear anywhere in the
        // settings file.
        service.Save(new AppSettings { Model = "gpt-4o" }, "  sk-test-key ");

        Assert.DoesNotContain("sk-test-key", File.ReadAllText(service.SettingsPath));
        var loaded = service.Load();
        Assert.Equal("gpt-4o", loaded.Model);
        Assert.Equal("sk-test-key", service.GetApiKey(loaded));

        // A blank key leaves EncryptedApiKey empty instead of encrypting whitespace.
        service.Save(loaded, " ");
        Assert.Equal(string.Empty, service.Load().EncryptedApiKey);
        // Data that Save did not produce can't be decrypted, and GetApiKey returns an empty key
        // rather than throwing.
        var foreign = new AppSettings { EncryptedApiKey = Convert.ToBase64String(new byte[40]) };
        Assert.Equal(string.Empty, service.GetApiKey(foreign));
    }
}
