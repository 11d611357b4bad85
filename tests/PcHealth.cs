/*
 * Reads PcMonitor twice, 200 ms apart, and checks that the second read gives CPU within 0 to 100
 * and RAM used within the total.
 */
using Xunit;

namespace Galrazo.UnitTests {
  public class PcHealth {
    [Fact]
    public void SecondReadGivesCpuAndRam() {
      using (var monitor = new PcMonitor()) {
        monitor.Read(true);
        System.Threading.Thread.Sleep(200);
        var snapshot = monitor.Read(true);
        Assert.InRange(snapshot.Cpu.Value, 0, 100);
        Assert.True(snapshot.RamTotal > 0);
        Assert.InRange(snapshot.RamUsed.Value, 0.0001, snapshot.RamTotal);
      }
    }
  }
}
