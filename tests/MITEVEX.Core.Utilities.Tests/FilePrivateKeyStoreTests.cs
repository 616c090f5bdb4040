/*
 * Tests a file-backed private key store. Each test gets a fresh store rooted in its own temp
 * folder. The first checks that the first credential written under a name is kept and loads back.
 * The second checks that names outside the root and malformed JSON are refused, and that the
 * malformed file is left as it was.
 */
using MITEVEX.Core.Utilities.Credentials;

namespace MITEVEX.Core.Utilities.Tests;

public class FilePrivateKeyStoreTests
{
    public sealed record Credential(string Key);

    private static IPrivateKeyStore NewStore(out string directory)
    {
        // A new Guid for each call keeps tests from sharing keys, and the out parameter lets a
        // test write files straight into the store's folder.
        directory = Path.Combine(Path.GetTempPath(), "keystore-" + Guid.NewGuid().ToString("N"));
        return new FilePrivateKeyStore(directory);
    }

    [Fact]
    public async Task The_first_credential_is_kept_and_loaded_back()
    {
        var store = NewStore(out _);

        // A name that was never stored loads as null.
        Assert.Null(await store.LoadAsync<Credential>("node/key.json"));
        var first = await store.CreateIfAbsentAsync("node/key.json", new Credential("first"));
        // The second create finds the existing entry and returns "first" instead of writing
        // "second".
        var second = await store.CreateIfAbsentAsync("node/key.json", new Credential("second"));

        Assert.Equal("first", first.Key);
        Assert.Equal("first", second.Key);
        Assert.Equal("first", (await store.LoadAsync<Credential>("node/key.json"))!.Key);
    }

    [Fact]
    public async Task Names_outside_the_store_and_malformed_files_are_refused()
    {
        var store = NewStore(out var directory);

        await Assert.ThrowsAsync<ArgumentException>(() => store.LoadAsync<Credential>("../escape.json"));
        // A rooted path is refused even when it points inside the store's own folder.
        await Assert.ThrowsAsync<ArgumentException>(() => store.LoadAsync<Credential>(Path.Combine(directory, "rooted.json")));

        Directory.CreateDirectory(directory);
        await File.WriteAllTextAsync(Path.Combine(directory, "bad.json"), "{not json");
        // The malformed file makes create throw InvalidDataException, and the next line checks
        // that the file still holds its original text.
        await Assert.ThrowsAsync<InvalidDataException>(() => store.CreateIfAbsentAsync("bad.json", new Credential("x")));
        Assert.Equal("{not json", await File.ReadAllTextAsync(Path.Combine(directory, "bad.json")));
    }
}
