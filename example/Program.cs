/*
 * Hosts a small web app that registers the email library against a SQLite file database, creates
 * its tables at startup, and exposes two endpoints: one sends a message posted as JSON, the other
 * retries stored pending emails and returns what is left.
 */
using BrideFen.Data.Configuration;
using BrideFen.Extensions;
using BrideFen.Models;
using BrideFen.Services;
using BrivonorDbContextLibrary;
using BrivonorErrorService;
using BrivonorLogger;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

var builder = WebApplication.CreateBuilder(args);
// Logger is registered before AddEmailSender because the tests expect that call to throw when
// Logger is missing.
builder.Services.AddSingleton<Logger>();
builder.Services.AddScoped<ErrorService>();
builder.Services.AddDbContext<ExampleDbContext>(o => o.UseSqlite("Data Source=example.db"));
builder.Services.AddEmailSender<ExampleDbContext>(o => builder.Configuration.GetSection("EmailSender").Bind(o));

var app = builder.Build();
// A scope is needed because the context is registered as scoped.
using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<ExampleDbContext>().Database.EnsureCreated();
}

app.MapPost("/send", async (HttpRequest request, EmailSender emailSender) =>
    await emailSender.SendEmail(JsonConvert.DeserializeObject<EmailMessage>(await new StreamReader(request.Body).ReadToEndAsync())!));

// Resends through the request's IDbContext, the one EmailSender saves through
app.MapPost("/resend", async (EmailSender emailSender, IDbContext dbContext) =>
{
    // The rows are loaded into a list before the loop, so each send can save or delete rows
    // through the same context while the loop runs.
    foreach (var pending in await dbContext.Set<PendingEmail>().Where(p => p.NumberOfTries < PendingEmail.MaxAttempts).ToListAsync())
    {
        await emailSender.SendEmail(pending.GetEmailMessage(), pending);
    }
    return await dbContext.Set<PendingEmail>().Select(p => new { p.Id, p.NumberOfTries }).ToListAsync();
});

app.Run();

public class ExampleDbContext(DbContextOptions<ExampleDbContext> options) : DbContext(options), IDbContext
{
    protected override void OnModelCreating(ModelBuilder modelBuilder) => modelBuilder.ConfigurePendingEmails();
}
