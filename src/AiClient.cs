/*
 * Defines the exception thrown when an AI call fails and the immutable records that carry a
 * transcript or whole-document analysis, each with its cost in US dollars.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace TelreRen;

/// <summary>一次 AI 调用失败。Code = 错误码；Retryable = 是否可重试；Status = HTTP 状态（默认 0）。</summary>
public sealed class AiException : Exception
{
    /// <summary>
    /// Passing only a code and message yields a non-retryable error whose Status is 0, meaning no
    /// HTTP status.
    /// </summary>
    public AiException(string code, string message, bool retryable = false, int status = 0) : base(message)
    {
        Code = code;
        Retryable = retryable;
        Status = status;
    }

    public string Code { get; }
    public bool Retryable { get; }
    public int Status { get; }
}

/// <summary>转写结果：文本 + 费用（美元）。</summary>
public sealed record AiTranscript(string Text, double Usd);

/// <summary>整篇分析结果。
/// JsonOk：模型是否返回合规 JSON。
/// Error：!JsonOk 时的解析报错文本。</summary>
public sealed record AiSummaryResult(AiSummary Summary, string Title, double Usd, bool JsonOk, string Error);
