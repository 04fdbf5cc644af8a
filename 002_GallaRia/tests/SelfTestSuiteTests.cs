using GallaRia.Services;
using Xunit;

namespace GallaRia.Tests;

/// <summary>
/// `selftest-engine` (BlockImageCli → LorvimexEngineSelfTests.RunAllAsync) on this machine. Its cases on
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

    /// <summary>The block commands of the same command line: a file backed up, verified and restored, and a damaged chunk.</summary>
    [Fact]
    public async Task BlockCommandsBackUpVerifyRestoreAndCatchADamagedChunk()
    {
        var root = Directory.CreateTempSubdirectory("lorvimex-block-cli-").FullName;
        try
        {
            string source = Path.Combine(root, "source.bin"), archive = Path.Combine(root, "source.brudblk"), restored = Path.Combine(root, "restored.bin");
            var bytes = new byte[3 * 1024 * 1024 + 123];
            new Random(7).NextBytes(bytes.AsSpan(0, bytes.Length / 2));
            File.WriteAllBytes(source, bytes);

            Assert.Equal(0, await BlockImageCli.RunAsync(["block-backup", source, archive, "--chunk-size-mib", "1"]));
            Assert.Equal(0, await BlockImageCli.RunAsync(["block-verify", archive]));
            Assert.Equal(0, await BlockImageCli.RunAsync(["block-restore", archive, restored]));
            Assert.Equal(bytes, File.ReadAllBytes(restored));
            Assert.Equal(1, await BlockImageCli.RunAsync(["block-restore", archive, restored]));

            var chunk = new BlockImageEngine().List(archive, includeChunks: true).Chunks[0];
            await using (var stream = File.Open(archive, FileMode.Open))
            {
                stream.Position = chunk.PayloadOffset + 5;
                var original = stream.ReadByte();
                stream.Position--;
                stream.WriteByte((byte)(original ^ 0x5A));
            }
            Assert.Equal(3, await BlockImageCli.RunAsync(["block-verify", archive]));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
