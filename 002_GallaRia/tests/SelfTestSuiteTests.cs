using Xunit;

namespace GallaRia.Tests;

/// <summary>
/// G18: `selftest-engine` (BlockImageCli → LorvimexEngineSelfTests.RunAllAsync) on this machine. Its cases on
/// VHDX, PowerShell, CHKDSK, the storage cache and the STA Dispatcher return at once off Windows; the rest run here.
/// Runs alone: a few cases subscribe to progress after the operation starts, as the program does, and a busy
/// machine can let a short copy finish first.
/// </summary>
[CollectionDefinition(nameof(SelfTestSuiteTests), DisableParallelization = true), Collection(nameof(SelfTestSuiteTests))]
public sealed class SelfTestSuiteTests
{
    [Fact]
    public async Task EngineSuitePasses()
    {
        var output = new StringWriter();
        Assert.True(await LorvimexEngineSelfTests.RunAllAsync(output) == 0, output.ToString());
    }
}
