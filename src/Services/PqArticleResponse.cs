/*
 * Holds one article reply: a success flag, plan and model names, and optional content, usage and
 * token details.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObviLix.Models;

namespace ObviLix.Services;

public sealed record PqArticleResponse(
    bool Ok,
    string Plan,
    string Model,
    string? Content,
    PqUsage? Usage,
    PqTokens? Tokens);
