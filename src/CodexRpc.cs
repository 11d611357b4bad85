using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Galrazo {
  /// <summary>
  /// Talks JSON-RPC 2.0 to one `codex.exe app-server` process, one JSON object a line over its
  /// standard input and output. A call that gets no answer within TimeoutSeconds ends the process,
  /// so a caller on a timer never hangs; after that, or once the process has ended, every call
  /// throws.
  /// </summary>
  public sealed class CodexRpc : IDisposable {
    public const int TimeoutSeconds = 20;
    readonly Process process;
    readonly StreamWriter input;
    // Responses that arrived while another request was being waited for, kept by their id.
    readonly Dictionary<int, Dictionary<string, object>> early = new Dictionary<int, Dictionary<string, object>>();
    readonly object gate = new object();
    int next;

    public CodexRpc(string executable) {
      process = Process.Start(new ProcessStartInfo(executable, "app-server") {
        UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 });
      input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
      try {
        var client = new Dictionary<string, object> { { "name", "galrazo_codex_usage_utility" }, { "title", Product.Title }, { "version", Product.Version } };
        Call("initialize", new Dictionary<string, object> { { "clientInfo", client } });
        Send(new Dictionary<string, object> { { "method", "initialized" } });
      } catch { Dispose(); throw; }
    }

    /// <summary>
    /// Reads the signed-in account, then its rate limits. The account key, its email or else its
    /// type, keeps the history of different accounts apart.
    /// </summary>
    public UsageSnapshot Usage() {
      var result = Call("account/read", new Dictionary<string, object>());
      var account = Json.Obj(Json.Get(result, "account"));
      if (account == null && Convert.ToBoolean(Json.Get(result, "requiresOpenaiAuth"))) throw new CodexSignInRequired("Sign in to Codex with ChatGPT to see your weekly allowance.");
      string key = Json.Str(account, "email");
      if (key == "") key = Json.Str(account, "type");
      return UsageSnapshot.Parse(Call("account/rateLimits/read", null), key == "" ? "codex" : key);
    }

    public TokenActivity Tokens() { return TokenActivity.Parse(Call("account/usage/read", null)); }

    void Send(Dictionary<string, object> message) { input.WriteLine(Json.Encode(message)); }

    Dictionary<string, object> Call(string method, object parameters) {
      lock (gate) {
        int id = next++;
        var request = new Dictionary<string, object> { { "id", id }, { "method", method } };
        if (parameters != null) request["params"] = parameters;
        Send(request);
        var deadline = DateTime.UtcNow.AddSeconds(TimeoutSeconds);
        Dictionary<string, object> response;
        while (!early.TryGetValue(id, out response)) {
          var read = process.StandardOutput.ReadLineAsync();
          var wait = deadline - DateTime.UtcNow;
          if (wait <= TimeSpan.Zero || !read.Wait(wait)) { Dispose(); throw new TimeoutException("Codex did not answer " + method + " in time."); }
          if (read.Result == null) throw new IOException("Codex stopped before it answered " + method + ".");
          var message = Json.Decode<Dictionary<string, object>>(read.Result);
          // Notifications and the server's own requests carry a method; only responses are kept.
          if (message == null || message.ContainsKey("method") || Json.Get(message, "id") == null) continue;
          early[Convert.ToInt32(message["id"])] = message;
        }
        early.Remove(id);
        var error = Json.Obj(Json.Get(response, "error"));
        if (error != null) throw new CodexRpcError((int)Json.Num(error, "code"), method, Json.Str(error, "message"));
        return Json.Obj(Json.Get(response, "result")) ?? new Dictionary<string, object>();
      }
    }

    public void Dispose() {
      try { if (!process.HasExited) process.Kill(); } catch { }
      process.Dispose();
    }
  }
}
