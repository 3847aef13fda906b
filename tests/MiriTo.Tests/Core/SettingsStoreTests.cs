using MiriTo.Contracts;
using MiriTo.Core.Storage;
using MiriTo.Core.Updates;

namespace MiriTo.Tests.Core;

public class SettingsStoreTests
{
    private static SettingsStore NewStore()
    {
        var db = new BrarevelDatabase(Path.Combine(Directory.CreateTempSubdirectory("mirito-db-").FullName, "mirito.db"));
        return new SettingsStore(db, new SecretStore(db));
    }

    [Fact]
    public async Task Settings_come_back_without_their_secrets_which_are_kept_cleared_or_replaced()
    {
        var store = NewStore();
        await store.SaveAsync(new SettingsDto { SmtpHost = "mail.example", SmtpPassword = "smtp-1", MailServiceToken = "token-1", Retention = 12 });

        var read = store.Get();
        Assert.Equal("mail.example", read.SmtpHost);
        Assert.Equal(12, read.Retention);
        Assert.Null(read.SmtpPassword);
        Assert.Null(read.MailServiceToken);
        Assert.True(read.HasSmtpPassword);
        Assert.True(read.HasMailServiceToken);
        Assert.Equal(InstallContext.CurrentVersion, read.Version);

        // What settings.get sent back is saved again: null keeps, "" clears, a value replaces.
        read.MailServiceToken = "";
        await store.SaveAsync(read);
        Assert.Equal("smtp-1", store.GetSmtpPassword());
        Assert.Null(store.GetMailServiceToken());
        Assert.False(store.Get().HasMailServiceToken);

        read.MailServiceToken = null;
        read.SmtpPassword = "smtp-2";
        await store.SaveAsync(read);
        Assert.Equal("smtp-2", store.GetSmtpPassword());
    }

    [Fact]
    public async Task The_archive_password_is_created_once_and_then_reused()
    {
        var store = NewStore();
        Assert.Null(store.GetArchivePassword());
        Assert.False(store.Get().HasEncryptionPassword);

        var first = await Task.WhenAll(store.GetOrCreateArchivePasswordAsync(), store.GetOrCreateArchivePasswordAsync());
        Assert.Equal(first[0], first[1]);
        Assert.True(first[0].Length >= 16);
        Assert.Equal(first[0], await store.GetOrCreateArchivePasswordAsync());
        Assert.Equal(first[0], store.GetArchivePassword());
        Assert.True(store.Get().HasEncryptionPassword);

        // A save that does not touch the password keeps it.
        await store.SaveAsync(store.Get());
        Assert.Equal(first[0], await store.GetOrCreateArchivePasswordAsync());
    }
}
