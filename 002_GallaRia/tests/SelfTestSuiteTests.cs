using Xunit;

namespace GallaRia.Tests;

/// <summary>
/// G18: `selftest-engine` (BlockImageCli → LorvimexEngineSelfTests.RunAllAsync) on this machine. Its cases on
/// VHDX, PowerShell, CHKDSK, the storage cache and the STA Dispatcher return at once off Windows; the rest run here.
/// </summary>
public sealed class SelfTestSuiteTests
{
    [Fact]
    public async Task EngineSuitePasses()
    {
        var output = new StringWriter();
        Assert.True(await LorvimexEngineSelfTests.RunAllAsync(output) == 0, output.ToString());
    }
}
