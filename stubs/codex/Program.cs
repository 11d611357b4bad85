// A stand-in for `codex.exe app-server`: the real Codex CLI needs a ChatGPT sign-in and OpenAI's
// usage service, which can't be had here. It speaks the same JSON-RPC over stdio, one object a
// line, and answers from the JSON file that the environment variable CODEX_STUB_FILE names:
// {"account":{"type","email","planType"},"rateLimits":{…},"usage":{…}}, where "rateLimits" and
// "usage" are the results of account/rateLimits/read and account/usage/read. With no file it
// answers as the real CLI does with nobody signed in; a file without "usage" answers -32601.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace Galrazo.Stubs {
  static class Program {
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    static int Main(string[] args) {
      if (args.Length != 1 || args[0] != "app-server") { Console.Error.WriteLine("usage: codex app-server"); return 2; }
      string file = Environment.GetEnvironmentVariable("CODEX_STUB_FILE");
      var data = string.IsNullOrEmpty(file) || !File.Exists(file) ? null : json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
      bool initialized = false;
      string line;
      while ((line = Console.In.ReadLine()) != null) {
        var request = json.Deserialize<Dictionary<string, object>>(line);
        if (!request.ContainsKey("id")) continue;
        string method = Convert.ToString(request.ContainsKey("method") ? request["method"] : null);
        object result = null, error = null;
        if (method == "initialize") { initialized = true; result = new Dictionary<string, object> { { "userAgent", "codex-stub" }, { "codexHome", Environment.CurrentDirectory } }; }
        else if (!initialized) error = Error(-32600, "Not initialized");
        else if (method == "account/read") { object account = Get(data, "account"); result = new Dictionary<string, object> { { "account", account }, { "requiresOpenaiAuth", true } }; }
        else if (method == "account/rateLimits/read") { result = Get(data, "rateLimits"); if (result == null) error = Error(-32600, "codex account authentication required to read rate limits"); }
        else if (method == "account/usage/read") {
          result = Get(data, "usage");
          if (data == null) error = Error(-32600, "codex account authentication required to read token usage");
          else if (result == null) error = Error(-32601, "method not found: " + method);
        } else error = Error(-32601, "method not found: " + method);
        var response = new Dictionary<string, object> { { "id", request["id"] } };
        if (error != null) response["error"] = error; else response["result"] = result;
        Console.Out.WriteLine(json.Serialize(response));
        // As the real CLI does, a notification follows the answer to initialize.
        if (method == "initialize") Console.Out.WriteLine("{\"method\":\"remoteControl/status/changed\",\"params\":{}}");
        Console.Out.Flush();
      }
      return 0;
    }
    static object Get(Dictionary<string, object> data, string key) { return data != null && data.ContainsKey(key) ? data[key] : null; }
    static Dictionary<string, object> Error(int code, string message) { return new Dictionary<string, object> { { "code", code }, { "message", message } }; }
  }
}
