/*
 * Tests the email sender end to end with xUnit. Each test builds its own service container, with a
 * local netDumbster SMTP server and an in-memory SQLite database. It sends messages, then checks
 * what the server captured and which pending-email rows were stored. Join mirrors an app's
 * registration, Email builds a minimal valid message, and Received parses the first captured
 * message with MimeKit. xUnit creates a new class instance for each test, so every test gets a
 * fresh server and connection, and both are disposed afterwards.
 */
using BrideFen.Data.Configuration;
using BrideFen.Extensions;
using BrideFen.Helpers;
using BrideFen.Models;
using BrideFen.Options;
using BrideFen.Services;
using BrivonorDbContextLibrary;
using BrivonorErrorService;
using BrivonorLogger;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using netDumbster.smtp;
using Xunit;

namespace BrideFen.Tests;

public class TestDbContext(DbContextOptions<TestDbContext> options) : DbContext(options), IDbContext
{
    protected override void OnModelCreating(ModelBuilder modelBuilder) => modelBuilder.ConfigurePendingEmails();
}

public class EmailSenderTests : IDisposable
{
    private readonly SimpleSmtpServer _server = SimpleSmtpServer.Start();
    /// <summary>
    /// An in-memory SQLite database exists only while this connection stays open, so every context
    /// in a test shares it and it vanishes in Dispose.
    /// </summary>
    private readonly SqliteConnection _connection = new("DataSource=:memory:");

    public void Dispose()
    {
        _server.Dispose();
        _connection.Dispose();
    }

    // Joins the library as an app does, against the test's SMTP server and an in-memory PendingEmails table.
    private (EmailSender, IDbContext) Join(Action<EmailSenderOptions>? configure = null)
    {
        var services = new ServiceCollection();
        services.AddSingleton<Logger>();
        services.AddScoped<ErrorService>();
        // The connection object is passed instead of a connection string, so all contexts use the
        // same in-memory database.
        services.AddDbContext<TestDbContext>(o => o.UseSqlite(_connection));
        services.AddEmailSender<TestDbContext>(o =>
        {
            o.Host = "localhost";
            o.Port = _server.Configuration.Port;
            o.From = "app@company.example";
            // The callback runs after the defaults, so a test can override Host, Port or From.
            configure?.Invoke(o);
        });
        // The sender and the context come from the same scope, so the test sees the rows the
        // sender saved. The cast on the next lines works because AddEmailSender makes IDbContext
        // resolve to the test context.
        var scope = services.BuildServiceProvider().CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<IDbContext>();
        // The connection must be open before EnsureCreated, or the created tables would be dropped
        // when it closes.
        _connection.Open();
        ((DbContext)dbContext).Database.EnsureCreated();
        return (scope.ServiceProvider.GetRequiredService<EmailSender>(), dbContext);
    }

    private static EmailMessage Email(params string[] to) =>
        new() { To = to.ToList(), Subject = "Hello", Message = "<html><body><p>Hi <b>there</b></p></body></html>" };

    /// <summary>
    /// Only the first captured message is parsed, so tests that expect nothing to be sent must
    /// check ReceivedEmailCount instead.
    /// </summary>
    private MimeMessage Received() =>
        MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(_server.ReceivedEmail[0].Data)));

    [Fact]
    public void AddEmailSender_WithoutLogger_Throws()
    {
        var services = new ServiceCollection();
        // The test expects registration itself to fail when Logger is not in the container, before
        // any provider is built.
        Assert.Throws<InvalidOperationException>(() => services.AddEmailSender<TestDbContext>(o => { }));
    }

    [Fact]
    public async Task SendEmail_DeliversMessage_AndRefusesEmptyFields()
    {
        var (sender, _) = Join(o => o.ReplyTo = "options@company.example");
        var email = Email("to@other.example");
        email.Cc = ["cc@other.example"];
        email.Bcc = ["bcc@other.example"];
        email.SenderName = "Shop";

        Assert.True(await sender.SendEmail(email));

        var received = Received();
        Assert.Equal("\"Shop\" <app@company.example>", received.From.ToString());
        Assert.Equal("to@other.example", received.To.Mailboxes.Single().Address);
        Assert.Equal("cc@other.example", received.Cc.Mailboxes.Single().Address);
        Assert.Contains(_server.ReceivedEmail[0].BccAddresses, a => a.Address == "bcc@other.example");
        Assert.Equal("options@company.example", received.ReplyTo.Mailboxes.Single().Address);
        Assert.Equal("Hello", received.Subject);
        Assert.Contains("<b>there</b>", received.HtmlBody);
        Assert.Equal("Hi there", received.TextBody.Trim());

        // A message with no recipients, no subject or no body each returns false, and the count of
        // one shows none of them reached the server.
        Assert.False(await sender.SendEmail(Email()));
        Assert.False(await sender.SendEmail(new EmailMessage { To = ["to@other.example"], Message = "m" }));
        Assert.False(await sender.SendEmail(new EmailMessage { To = ["to@other.example"], Subject = "s" }));
        Assert.Equal(1, _server.ReceivedEmailCount);
    }

    [Fact]
    public async Task SendEmail_InDevelopment_BlocksOtherDomains()
    {
        List<string> domains = ["allowed.example"];
        var (sender, _) = Join(o => { o.IsDevelopment = true; o.AllowedDomains = domains; });

        // In development, recipients outside AllowedDomains are dropped. The recipient on the From
        // address's own domain is still delivered.
        Assert.True(await sender.SendEmail(Email("a@allowed.example", "b@other.example", "c@company.example")));
        // With every recipient filtered out, the call still reports success but sends nothing,
        // which keeps the server count at one.
        Assert.True(await sender.SendEmail(Email("b@other.example")));

        Assert.Equal(1, _server.ReceivedEmailCount);
        Assert.Equal(["a@allowed.example", "c@company.example"], Received().To.Mailboxes.Select(m => m.Address));
        // The caller's list is unchanged, so the sender's own domain is not appended to it.
        Assert.Equal(["allowed.example"], domains);
    }

    [Fact]
    public async Task SendEmail_AttachesBytesAndStreams()
    {
        var (sender, _) = Join();
        var email = Email("to@other.example");
        email.AttachmentsByte.Add(new() { Title = "a.txt", FileContent = "bytes"u8.ToArray() });
        email.AttachmentsStream.Add(new() { Title = "b.csv", FileContent = new MemoryStream("x,y"u8.ToArray()), ContentType = new ContentType("text", "csv") });

        Assert.True(await sender.SendEmail(email));

        var attachments = Received().Attachments.Cast<MimePart>().ToList();
        // Byte attachments come before stream attachments in the received message.
        Assert.Equal(["a.txt", "b.csv"], attachments.Select(a => a.FileName));
        Assert.Equal("text/csv", attachments[1].ContentType.MimeType);
    }

    [Fact]
    public async Task SendEmail_WhenServerIsDown_KeepsPendingEmailOnlyWithSaveTry()
    {
        // A password is set so the test can check that it does not end up in the stored SMTP
        // config.
        var (sender, dbContext) = Join(o => o.Password = "secret");
        _server.Stop();

        Assert.False(await sender.SendEmail(Email("to@other.example")));
        // Without SaveTry, a failed send leaves no row.
        Assert.Empty(dbContext.Set<PendingEmail>());

        var email = Email("to@other.example");
        email.SaveTry = true;
        Assert.False(await sender.SendEmail(email));

        // The value is read straight from the table with raw SQL. EF's scalar SqlQuery needs the
        // column named Value, and the expected value of 1 marks the first failed try.
        Assert.Equal(1, ((DbContext)dbContext).Database.SqlQuery<int>($"SELECT NumberOfTries AS Value FROM PendingEmails").Single());
        var pending = dbContext.Set<PendingEmail>().AsNoTracking().Single();
        Assert.Equal(["to@other.example"], pending.To);
        Assert.Equal("Hello", pending.Subject);
        Assert.Contains("SocketException", pending.Exception);
        Assert.DoesNotContain("secret", pending.SmtpConfig);
    }

    [Fact]
    public async Task SendEmail_ResendingPendingEmail_CountsTriesThenRemovesIt()
    {
        var (sender, dbContext) = Join();
        var port = _server.Configuration.Port;
        _server.Stop();
        var email = Email("to@other.example");
        email.SaveTry = true;
        await sender.SendEmail(email);
        var pending = dbContext.Set<PendingEmail>().Single();

        // Resending a stored row while the server is down raises its tries from 1 to 2 rather than
        // adding a new row.
        Assert.False(await sender.SendEmail(pending.GetEmailMessage(), pending));
        Assert.Equal(2, dbContext.Set<PendingEmail>().AsNoTracking().Single().NumberOfTries);

        // The server restarts on the old port because the sender's options still point there. A
        // successful resend removes the row.
        using var server = SimpleSmtpServer.Start(port);
        Assert.True(await sender.SendEmail(pending.GetEmailMessage(), pending));
        Assert.Equal(1, server.ReceivedEmailCount);
        Assert.Empty(dbContext.Set<PendingEmail>());
    }

    [Fact]
    public async Task SendEmail_EmbedsImagesUnderWwwRootAndResources()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "www", "img"));
        File.WriteAllText(Path.Combine(root, "www", "img", "logo.png"), "logo");
        File.WriteAllText(Path.Combine(root, "secret.png"), "secret");
        var (sender, _) = Join(o => o.WwwRootPath = Path.Combine(root, "www"));
        var email = Email("to@other.example");
        // The first image resolves under WwwRootPath and is embedded. The second climbs out of it
        // with "..", so its src stays in the HTML untouched.
        email.Message = "<html><body><img src=\"/img/logo.png\"><img src='/../secret.png'></body></html>";
        // A resource given explicitly with a Cid is embedded even from outside the web root, which
        // is why two inline parts are expected.
        email.EmbeddedResources.Add(new() { Cid = "banner", FilePath = Path.Combine(root, "secret.png") });

        Assert.True(await sender.SendEmail(email));

        var received = Received();
        var inline = received.BodyParts.Where(p => p.ContentId is not null).ToList();
        Assert.Equal(2, inline.Count);
        Assert.Contains(inline, p => p.ContentId == "banner");
        Assert.Contains($"src=\"cid:{inline.Single(p => p.ContentId != "banner").ContentId}\"", received.HtmlBody);
        Assert.Contains("src='/../secret.png'", received.HtmlBody);
    }

    [Fact]
    public async Task SendEmail_LoadFromConfig_UsesEmailSenderConfig()
    {
        // EmailSenderConfig is static, so these values are set before Join and are shared by
        // anything else that reads it.
        EmailSenderConfig.Host = "localhost";
        EmailSenderConfig.Port = _server.Configuration.Port;
        EmailSenderConfig.From = "config@company.example";
        // Host and port 1 point nowhere, so delivery and the From check pass only if
        // LoadFromConfig makes the static config take precedence.
        var (sender, _) = Join(o => { o.LoadFromConfig = true; o.Host = "nowhere.invalid"; o.Port = 1; });

        Assert.True(await sender.SendEmail(Email("to@other.example")));

        Assert.Equal("config@company.example", Received().From.Mailboxes.Single().Address);
    }
}
