/*
 * Runs the built-in Tests.Run into a report in a fresh temp folder, then fails with every report
 * line that starts with FAIL, so one run shows all failing checks.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Galrazo.UnitTests {
  public class SelfTest {
    [Fact]
    public void SelfTestReportsNoFailure() {
      string report = Path.Combine(Path.GetTempPath(), "galrazo-" + Guid.NewGuid().ToString("N"), "self-test.txt");
      Directory.CreateDirectory(Path.GetDirectoryName(report));
      Tests.Run(report);
      var failures = File.ReadAllLines(report).Where(line => line.StartsWith("FAIL")).ToArray();
      Assert.True(failures.Length == 0, string.Join("\n", failures));
    }
  }
}
