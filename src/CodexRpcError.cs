/*
 * Defines two exceptions for Codex failures. CodexRpcError turns a code, method and message into
 * user-facing text and flags sign-in failures. Both derive from InvalidOperationException, so one
 * catch handles either.
 */
using System;

namespace Galrazo {
  public sealed class CodexSignInRequired : InvalidOperationException {
    public CodexSignInRequired(string message) : base(message) { }
  }

  public sealed class CodexRpcError : InvalidOperationException {
    public readonly int Code;
    public readonly bool Authentication;
    public readonly string Method;
    /// <summary>
    /// The base message is the text built by Describe. The raw message is used only to classify the
    /// error and is not stored.
    /// </summary>
    public CodexRpcError(int code, string method, string message) : base(Describe(code, method, message)) {
      Code = code;
      Method = method;
      Authentication = IsAuthentication(code, message);
    }
    /// <summary>
    /// The test ignores case, and a null message counts as empty, so in that case only code 401
    /// matches.
    /// </summary>
    public static bool IsAuthentication(int code, string message) {
      var text = (message ?? "").ToLowerInvariant();
      return code == 401 || text.Contains("unauthorized") || text.Contains("not authenticated") || text.Contains("not logged in")
        || text.Contains("authentication required") || text.Contains("refresh token") || text.Contains("refresh_token")
        || text.Contains("token expired") || text.Contains("token has expired") || text.Contains("invalid_grant");
    }
    static string Describe(int code, string method, string message) {
      // The checks run in order, so an authentication match wins over any code. For example, code
      // 429 with "Token expired" gets the sign-in text.
      if (IsAuthentication(code, message)) return "Codex could not use its saved ChatGPT sign-in.";
      if (code == -32601) return "This Codex version does not support " + method + ". Update Codex, then retry the connection.";
      if (code == 429) return "The Codex usage service is limiting requests. Retrying automatically.";
      if (code == 403) return "Codex could not access usage for this account or workspace. Check its permissions in Codex.";
      return "Codex could not complete " + method + " (error " + code + "). Retrying automatically.";
    }
  }
}
