using System.IO.Compression;
using MiriTo.Contracts;
using MiriTo.Core.Archive;

namespace MiriTo.Tests.Core;

// Archives as BackupRunner writes them and the restores, drills and verification read them back.
public class ArchiveTests {
    // One entry larger than the writer's 256 KiB buffer, one stored, one empty, a UTF-8 name.
    static readonly (string Name, byte[] Data, bool Store)[] Content = [
        ("db/big.bak", MakeData(700_000), false),
        ("schéma.sql", System.Text.Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("CREATE TABLE t (id int);\n", 2000))), true),
        ("empty.txt", [], false),
    ];

    /// <summary>
    /// Only the first half is random. For 700,000 bytes that is 350,000 incompressible bytes
    /// followed by zeros that compress well.
    /// </summary>
    static byte[] MakeData(int length) {
        var data = new byte[length];
        // The fixed seed keeps the data, and so the flipped-byte offset below, the same on every
        // run.
        new Random(7).NextBytes(data.AsSpan(0, length / 2));
        return data;
    }

    static async Task<byte[]> WriteAsync(string? password) {
        var output = new MemoryStream();
        // leaveOpen keeps the stream usable after disposal, which writes the end of the archive.
        // ToArray must come after the using block.
        await using (var writer = new ZipArchiveWriter(output, CompressionProfile.Balanced, password, leaveOpen: true))
            foreach (var (name, data, store) in Content)
                await writer.AddEntryAsync(name, new MemoryStream(data), DateTime.Now, store);
        return output.ToArray();
    }

    [Fact]
    public async Task A_plain_archive_opens_in_System_IO_Compression() {
        // The plain archive must also open with the standard reader, not only ZipArchiveReader.
        using var zip = new ZipArchive(new MemoryStream(await WriteAsync(null)));
        Assert.Equal(Content.Select(c => c.Name), zip.Entries.Select(e => e.FullName));
        foreach (var (name, data, _) in Content) {
            using var entry = zip.GetEntry(name)!.Open();
            var copy = new MemoryStream();
            entry.CopyTo(copy);
            Assert.Equal(data, copy.ToArray());
        }
    }

    [Theory]
    [InlineData(null)]
    [InlineData("s3cret")]
    public async Task Written_entries_read_back_byte_for_byte_and_verify(string? password) {
        using var reader = new ZipArchiveReader(new MemoryStream(await WriteAsync(password)), false);
        Assert.Equal(Content.Select(c => c.Name), reader.Entries.Select(e => e.Name));
        // Every entry is encrypted when a password is given, including the stored one and the
        // empty one.
        Assert.All(reader.Entries, e => Assert.Equal(password != null, e.Encrypted));
        foreach (var (entry, (_, data, _)) in reader.Entries.Zip(Content)) {
            var copy = new MemoryStream();
            await reader.ExtractAsync(entry, password, copy, null, default);
            Assert.Equal(data, copy.ToArray());
        }
        await reader.VerifyAsync(password, default);
    }

    [Fact]
    public async Task The_wrong_password_or_none_is_refused() {
        using var reader = new ZipArchiveReader(new MemoryStream(await WriteAsync("s3cret")), false);
        var entry = reader.Entries[0];
        await Assert.ThrowsAsync<WrongArchivePasswordException>(() => reader.ExtractAsync(entry, "wrong", Stream.Null, null, default));
        // For an encrypted entry, a missing password is refused when the entry is opened, not
        // first at read time.
        Assert.Throws<WrongArchivePasswordException>(() => reader.OpenEntry(entry, null));
    }

    [Theory]
    [InlineData(null, "CRC")]
    [InlineData("s3cret", "authentication code")]
    public async Task One_changed_byte_fails_verification(string? password, string check) {
        var bytes = await WriteAsync(password);
        // Inside the first entry's data, in its random (incompressible) half.
        bytes[200_000] ^= 0x01;
        using var reader = new ZipArchiveReader(new MemoryStream(bytes), false);
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => reader.VerifyAsync(password, default));
        Assert.Contains("db/big.bak", ex.Message);
        // The message names the entry and the check that failed: CRC for a plain archive, the
        // authentication code for an encrypted one.
        Assert.Contains(check, ex.Message);
    }

    // A file-set backup leaves out a file whose read fails part way and goes on with the next.
    [Fact]
    public async Task An_entry_that_fails_part_way_leaves_the_other_entries_readable() {
        var output = new MemoryStream();
        await using (var writer = new ZipArchiveWriter(output, CompressionProfile.Balanced, null, leaveOpen: true)) {
            await writer.AddEntryAsync("before.bin", new MemoryStream(Content[0].Data), DateTime.Now);
            // The failing read comes after 600,000 bytes, more than one buffer, so part of the
            // entry is already written. The writer must drop it and stay usable.
            await Assert.ThrowsAsync<IOException>(() => writer.AddEntryAsync("failed.bin", new FailingStream(MakeData(600_000)), DateTime.Now));
            await writer.AddEntryAsync("after.bin", new MemoryStream(Content[0].Data), DateTime.Now);
        }
        using var reader = new ZipArchiveReader(new MemoryStream(output.ToArray()), false);
        // The failed entry is absent, and the entries on both sides of it keep their order.
        Assert.Equal(["before.bin", "after.bin"], reader.Entries.Select(e => e.Name));
        foreach (var entry in reader.Entries) {
            var copy = new MemoryStream();
            await reader.ExtractAsync(entry, null, copy, null, default);
            Assert.Equal(Content[0].Data, copy.ToArray());
        }
    }

    // Gives its data, then fails the read after it as a file that goes away does.
    sealed class FailingStream(byte[] data) : MemoryStream(data) {
        /// <summary>
        /// Reads succeed until the end, then throw where a normal stream would return 0.
        /// </summary>
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
            Position < Length ? base.ReadAsync(buffer, ct) : throw new IOException("the file went away");
    }
}
