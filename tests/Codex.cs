/*
 * Runs CodexRpc against the codex.exe in the test assembly's base directory, which answers from
 * the JSON file named by CODEX_STUB_FILE. Start sets that variable before the constructor launches
 * the process, and the process takes its environment from this one.
 */
using System;
using System.IO;
using Xunit;

namespace Galrazo.UnitTests {
  public class Codex {
    static string Stub { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "codex.exe"); } }
    static CodexRpc Start(string file) {
      string path = null;
      if (file != null) { path = Path.GetTempFileName(); File.WriteAllText(path, file); }
      // A null path removes the variable, so the server answers as it does with nobody signed in.
      Environment.SetEnvironmentVariable("CODEX_STUB_FILE", path);
      return new CodexRpc(Stub);
    }

    [Fact]
    public void SignedInAccountGivesAllowanceAndTokenActivity() {
      long reset = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 86400, expiry = reset + 86400;
      using (var codex = Start("{\"account\":{\"type\":\"chatgpt\",\"email\":\"a@example.com\",\"planType\":\"plus\"},"
        + "\"rateLimits\":{\"rateLimits\":{\"primary\":{\"usedPercent\":12,\"windowDurationMins\":300,\"resetsAt\":" + (reset - 3600) + "},"
        + "\"secondary\":{\"usedPercent\":37.5,\"windowDurationMins\":10080,\"resetsAt\":" + reset + "}},"
        + "\"rateLimitResetCredits\":{\"availableCount\":2,\"credits\":[{\"status\":\"available\",\"expiresAt\":" + expiry + "}]}},"
        + "\"usage\":{\"summary\":{\"lifetimeTokens\":5000000000,\"peakDailyTokens\":900},\"dailyUsageBuckets\":[{\"startDate\":\"2026-12-01\",\"tokens\":40},{\"startDate\":\"2026-12-02\",\"tokens\":70}]}}")) {
        var usage = codex.Usage();
        Assert.Equal("a@example.com", usage.AccountKey);
        // The 10080-minute secondary window becomes Weekly, and the 300-minute primary is the
        // single entry in Others.
        Assert.Equal(37.5, usage.Weekly.Used);
        Assert.Equal(reset, usage.Weekly.Reset);
        Assert.Equal(300, Assert.Single(usage.Others).Minutes);
        Assert.Equal(2, usage.Resets);
        Assert.Equal(expiry, usage.ResetExpiry);
        var tokens = codex.Tokens();
        // Five billion is past Int32 range, so this checks that the total is not cut to 32 bits.
        Assert.Equal(5000000000, tokens.Lifetime);
        Assert.Equal(900, tokens.PeakDaily);
        // The later bucket, with 70 tokens, counts as the latest, not the first one with 40.
        Assert.Equal(70, tokens.LatestTokens);
        Assert.Equal(new DateTime(2026, 12, 2), tokens.LatestDay);
      }
    }

    [Fact]
    public void NobodySignedInRequiresSignIn() {
      using (var codex = Start(null)) Assert.Throws<CodexSignInRequired>(() => codex.Usage());
    }

    [Fact]
    public void CodexWithoutTokenUsageNamesTheMethod() {
      // With no "usage" key the server answers -32601, and the empty rateLimits object has no
      // weekly window.
      using (var codex = Start("{\"account\":{\"type\":\"apikey\"},\"rateLimits\":{}}")) {
        var error = Assert.Throws<CodexRpcError>(() => codex.Tokens());
        Assert.Equal(-32601, error.Code);
        Assert.Contains("account/usage/read", error.Message);
        // A CodexRpcError, unlike a timeout, leaves the process running, so this second call still
        // gets an answer.
        Assert.Throws<MissingWeeklyQuota>(() => codex.Usage());
      }
    }
  }
}
