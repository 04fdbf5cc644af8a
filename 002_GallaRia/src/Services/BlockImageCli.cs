using System.Globalization;
using System.Text.Json;
using GallaRia.Models;
using GallaRia.Tests;

namespace GallaRia.Services;

/// <summary>
/// Linha de comando do CloneMaster+: as suítes de autoteste (selftest…) e as operações do
/// formato por blocos .brudblk (block-backup, block-restore, block-verify, block-list).
/// </summary>
public static class BlockImageCli
{
    private static readonly Dictionary<string, Func<TextWriter, Task<int>>> SelfTests = new(StringComparer.OrdinalIgnoreCase)
    {
        ["selftest"] = BlockImageEngineSelfTests.RunAllAsync,
        ["selftest-repository"] = BlockRepositoryEngineSelfTests.RunAllAsync,
        ["selftest-operations"] = OperationProcessSelfTests.RunAllAsync,
        ["selftest-api"] = ApiClientSelfTests.RunAllAsync,
        ["selftest-release13"] = Release13SelfTests.RunAllAsync,
        ["selftest-engine"] = LorvimexEngineSelfTests.RunAllAsync
    };

    private static readonly string[] ValueOptions = ["--chunk-size-mib", "--level"];
    private static readonly string[] BlockCommands = ["block-backup", "block-restore", "block-verify", "block-list"];

    public static bool IsCommand(string[] args) =>
        args.Length > 0 &&
        (SelfTests.ContainsKey(args[0]) || BlockCommands.Contains(args[0], StringComparer.OrdinalIgnoreCase));

    public static async Task<int> RunAsync(string[] args)
    {
        if (SelfTests.TryGetValue(args[0], out var suite))
            return await suite(Console.Out);

        var operands = args.Skip(1)
            .Where((arg, index) => !arg.StartsWith("--", StringComparison.Ordinal) && !ValueOptions.Contains(args[index], StringComparer.OrdinalIgnoreCase))
            .ToArray();
        var overwrite = args.Contains("--overwrite", StringComparer.OrdinalIgnoreCase);
        var engine = new BlockImageEngine();
        var progress = new Progress<BlockImageProgress>(value =>
            Console.Error.Write($"\r{value.Stage} {value.Percent:0.0}%   "));
        try
        {
            switch (args[0].ToLowerInvariant())
            {
                case "block-backup" when operands.Length == 2:
                    var summary = await engine.BackupAsync(operands[0], operands[1], new BlockImageOptions
                    {
                        ChunkSize = ReadOption(args, "--chunk-size-mib", BlockImageOptions.DefaultChunkSize / (1024 * 1024)) * 1024 * 1024,
                        CompressionLevel = ReadOption(args, "--level", 3),
                        Overwrite = overwrite
                    }, progress);
                    Console.Error.WriteLine();
                    Console.WriteLine($"Backup concluído: {summary.ArchivePath} ({summary.Manifest.ChunkCount} chunks, {summary.Manifest.OriginalBytes} → {summary.ArchiveBytes} bytes).");
                    return 0;
                case "block-restore" when operands.Length == 2:
                    await engine.RestoreAsync(operands[0], operands[1], overwrite, progress);
                    Console.Error.WriteLine();
                    Console.WriteLine($"Restauração concluída: {Path.GetFullPath(operands[1])}.");
                    return 0;
                case "block-verify" when operands.Length == 1:
                    var verification = await engine.VerifyAsync(operands[0], progress);
                    Console.Error.WriteLine();
                    Console.WriteLine($"{verification.ChunksVerified} chunks e {verification.BytesVerified} bytes verificados: {(verification.IsValid ? "imagem íntegra" : "imagem incompleta")}.");
                    return verification.IsValid ? 0 : 3;
                case "block-list" when operands.Length == 1:
                    var list = engine.List(operands[0], args.Contains("--chunks", StringComparer.OrdinalIgnoreCase));
                    Console.WriteLine($"{list.Manifest.Source.Name}: {list.Manifest.OriginalBytes} bytes em {list.Manifest.ChunkCount} chunks de {list.Manifest.ChunkSize} bytes; SHA-256 {list.Manifest.SourceSha256}; criado em {list.Manifest.CreatedAtUtc:u}.");
                    foreach (var chunk in list.Chunks)
                        Console.WriteLine($"  #{chunk.Number} offset={chunk.OriginalOffset} tamanho={chunk.OriginalSize} compactado={chunk.CompressedSize} sha256={chunk.Sha256}");
                    return 0;
                default:
                    Console.Error.WriteLine(
                        "Uso: block-backup <origem> <arquivo.brudblk> [--overwrite] [--chunk-size-mib N] [--level N]\n" +
                        "     block-restore <arquivo.brudblk> <destino> [--overwrite]\n" +
                        "     block-verify <arquivo.brudblk>\n" +
                        "     block-list <arquivo.brudblk> [--chunks]\n" +
                        "     " + string.Join(" | ", SelfTests.Keys));
                    return 2;
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or UnauthorizedAccessException or JsonException)
        {
            Console.Error.WriteLine();
            Console.Error.WriteLine("ERRO: " + exception.Message);
            return exception is BlockImageIntegrityException or JsonException ? 3 : 1;
        }
    }

    private static int ReadOption(string[] args, string name, int fallback)
    {
        var index = Array.FindIndex(args, arg => arg.Equals(name, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index + 1 < args.Length && int.TryParse(args[index + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;
    }
}
