using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Text.RegularExpressions;
using System.Security.Authentication;
using System.Threading.Tasks;
using BrideFen.Extensions;
using BrideFen.Helpers;
using BrideFen.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using MimeKit;
using MimeKit.Utils;
using Newtonsoft.Json;
using MailKit.Net.Smtp;
using BrideFen.Options;
using Microsoft.AspNetCore.Http;
using System.ComponentModel.DataAnnotations.Schema;
using BrivonorErrorService;
using Microsoft.EntityFrameworkCore;
using BrivonorDbContextLibrary;

namespace BrideFen.Services
{
  public class EmailSender
  {
    private readonly IServiceProvider _serviceProvider;
    private readonly IHttpContextAccessor? _httpContextAccessor;
    private readonly BrivonorLogger.Logger _logger;
    private readonly IOptions<EmailSenderOptions> _options;

    public EmailSender(IServiceProvider serviceProvider,
      IHttpContextAccessor httpContextAccessor,
      BrivonorLogger.Logger logger,
      IOptions<EmailSenderOptions> options)
    {
      _serviceProvider = serviceProvider;
      _httpContextAccessor = httpContextAccessor;
      _logger = logger;
      _options = options;
    }

    public async Task<bool> SendEmail(EmailMessage emailMessage) => await SendEmail(emailMessage, null);

    public async Task<bool> SendEmail(EmailMessage emailMessage, PendingEmail? existingPendingEmail)
    {
      // The factory builds a fresh instance per call, so the overrides and domain additions below
      // never alter the shared IOptions value.
      var options = _serviceProvider.GetRequiredService<IOptionsFactory<EmailSenderOptions>>().Create(Microsoft.Extensions.Options.Options.DefaultName);
      // The switch is read from the injected options, but the values come from the static
      // EmailSenderConfig and replace the configured ones.
      if (_options.Value.LoadFromConfig)
      {
        options.IsDevelopment = EmailSenderConfig.IsDevelopment;
        options.SenderName = EmailSenderConfig.SenderName;
        options.Host = EmailSenderConfig.Host;
        options.SslOnConnect = EmailSenderConfig.SslOnConnect;
        options.Ssl = EmailSenderConfig.Ssl;
        options.Port = EmailSenderConfig.Port;
        options.Username = EmailSenderConfig.Username;
        options.Password = EmailSenderConfig.Password;
        options.ReplyTo = EmailSenderConfig.ReplyTo;
        options.AllowedDomains = EmailSenderConfig.AllowedDomains;
        options.WwwRootPath = EmailSenderConfig.WwwRootPath;
        options.From = EmailSenderConfig.From;
      }

      //Safety target addresses
      options.AllowedDomains = options.AllowedDomains?.ToList() ?? new List<string>();
      options.AllowedDomains.Add("company.example");
      options.AllowedDomains.Add("company-pt.example");
      options.AllowedDomains.Add("company-net.example");

      //Add error to db and send email
      IDbContext? dbContext = null;
      // A missing or failing context is tolerated; tries are then simply not persisted.
      try
      {
        dbContext = _serviceProvider.GetService<IDbContext>();
      }
      catch
      {
      }

      //Check
      if (!(emailMessage?.To?.Any() == true))
      {
        _logger.Warning("SendEmail - Empty \"to\"");
        return false;
      }
      if (string.IsNullOrEmpty(emailMessage.Subject))
      {
        _logger.Warning("SendEmail - Empty \"subject\"");
        return false;

      }
      if (string.IsNullOrEmpty(emailMessage.Message))
      {
        _logger.Warning("SendEmail - Empty \"message\"");
        return false;
      }

      //Pending email to send?
      PendingEmail? pendingEmailToSend = null;
      var toList = emailMessage.To.ToList();
      // A passed-in pending email is the retry path and takes precedence over SaveTry.
      if (existingPendingEmail != null)
      {
        pendingEmailToSend = existingPendingEmail;
      }
      else if (emailMessage.SaveTry)
      {
        pendingEmailToSend = new PendingEmail(emailMessage, JsonConvert.SerializeObject(options));
      }

      //Register new try
      if (pendingEmailToSend is not null)
      {
        // The try is counted before connecting, so a failure at any later step still counts.
        pendingEmailToSend.NumberOfTries += 1;
        pendingEmailToSend.LastTry = DateTimeOffset.UtcNow;
      }

      try
      {
        using var smtp = new SmtpClient();

        // Connect to the smtp server
        await smtp.ConnectAsync(options.Host, options.Port, options.Ssl ? options.SslOnConnect ? MailKit.Security.SecureSocketOptions.SslOnConnect : MailKit.Security.SecureSocketOptions.StartTls : MailKit.Security.SecureSocketOptions.None);

        // Login to the smtp server
        if (!string.IsNullOrWhiteSpace(options.Password) && !string.IsNullOrWhiteSpace(options.Username))
        {
          await smtp.AuthenticateAsync(options.Username, options.Password);
        }

        // Send email message using MIME
        var message = new MimeMessage();
        // Display name order is the message value, then options.SenderName, then the From address
        // itself.
        var senderName = emailMessage.SenderName;
        if (string.IsNullOrEmpty(senderName))
        {
          senderName = options.SenderName;
        }

        if (string.IsNullOrEmpty(senderName))
        {
          senderName = options.From;
        }

        message.From.Add(new MailboxAddress(senderName, options.From));

        foreach (var destination in toList)
        {
          if (!options.IsDevelopment)
            message.To.Add(new MailboxAddress(destination, destination));
          else if (!options.AllowedDomains.Contains(destination.ToLowerInvariant().Split("@").LastOrDefault()))
            _logger.Warning($@"Email destination blocked
      {destination} is not in {string.Join(", ", options.AllowedDomains)}
");
          else
            message.To.Add(new MailboxAddress(destination, destination));
        }
        if (emailMessage.Cc?.Count > 0)
        {
          foreach (var destination in emailMessage.Cc)
          {
            if (!options.IsDevelopment)
              message.Cc.Add(new MailboxAddress(destination, destination));
            else if (!options.AllowedDomains.Contains(destination.ToLowerInvariant().Split("@").LastOrDefault()))
              _logger.Warning($@"Email cc blocked
      {destination} is not in {string.Join(", ", options.AllowedDomains)}
");
            else
              message.Cc.Add(new MailboxAddress(destination, destination));
          }
        }

        if (emailMessage.Bcc?.Count > 0)
        {
          foreach (var destination in emailMessage.Bcc)
          {
            if (!options.IsDevelopment)
              message.Bcc.Add(new MailboxAddress(destination, destination));
            else if (!options.AllowedDomains.Contains(destination.ToLowerInvariant().Split("@").LastOrDefault()))
              _logger.Warning($@"Email bcc blocked
      {destination} is not in {string.Join(", ", options.AllowedDomains)}
");
            else
              message.Bcc.Add(new MailboxAddress(destination, destination));
          }
        }

        if (!string.IsNullOrWhiteSpace(emailMessage.ReplyTo))
        {
          message.ReplyTo.Add(new MailboxAddress(emailMessage.ReplyTo, emailMessage.ReplyTo));
        }
        else if (!string.IsNullOrEmpty(options.ReplyTo))
        {
          message.ReplyTo.Add(new MailboxAddress(options.ReplyTo, options.ReplyTo));
        }

        // If every To address was dropped, this reports success without sending, even when Cc or
        // Bcc remain.
        if (message.To.Count <= 0) return true;

        message.Subject = emailMessage.Subject;

        var bodyBuilder = new BodyBuilder();

        //Embedded resources
        if (emailMessage.EmbeddedResources?.Count > 0)
        {
          foreach (var embeddedResource in emailMessage.EmbeddedResources)
          {
            try
            {
              var item = await bodyBuilder.LinkedResources.AddAsync(embeddedResource.FilePath);
              item.ContentId = embeddedResource.Cid;
            }
            catch
            {
            }
          }
        }

        //Embedded images
        if (emailMessage.EmbeddedImages)
        {
          string currentDomain = "";

          if (_httpContextAccessor.HttpContext is not null)
          {
            var host = _httpContextAccessor.HttpContext.Request.Host;
            // The colon is removed, so "localhost:5001" becomes "localhost5001".
            currentDomain = host.ToString()?.Replace(":", "");
          }

          // Double- and single-quoted src values need separate patterns. A 250 ms timeout throws,
          // and that fails the whole send.
          var matches = Regex.Matches(emailMessage.Message, @"\<img[^>\/]*?src=[\""](.*?)[\""]", RegexOptions.Multiline, TimeSpan.FromMilliseconds(250)).ToList();
          matches.AddRange(Regex.Matches(emailMessage.Message, @"\<img[^>\/]*?src=[\'](.*?)[\']", RegexOptions.Multiline, TimeSpan.FromMilliseconds(250)));

          foreach (var match in matches)
          {
            try
            {
              // Removing the current host turns same-site absolute URLs into site paths.
              var toReplace = string.IsNullOrEmpty(currentDomain) ? match.Groups[1].Value : match.Groups[1].Value.Replace(currentDomain, "");
              var contentId = MimeUtils.GenerateMessageId(String.IsNullOrWhiteSpace(currentDomain) ? "inline" : currentDomain);

              // For example, "/img/a.png?v=2" with root "C:\www" becomes "C:\www\img\a.png": query
              // dropped, doubled separators collapsed, then converted to the platform separator.
              var wwwPath = $"{options.WwwRootPath}\\{toReplace.Replace("/", "\\")}";
              wwwPath = wwwPath.Split("?")[0];

              while (wwwPath.Contains(@"\\"))
              {
                wwwPath = wwwPath.Replace(@"\\", @"\");
              }
              wwwPath = wwwPath.Replace('\\', Path.DirectorySeparatorChar);

              // The trailing separator stops "wwwroot2" from passing as inside "wwwroot"; paths
              // resolving outside the root are skipped and their src is left as is.
              var rootPath = Path.GetFullPath(string.IsNullOrEmpty(options.WwwRootPath) ? Path.DirectorySeparatorChar.ToString() : options.WwwRootPath);
              if (!Path.EndsInDirectorySeparator(rootPath))
              {
                rootPath += Path.DirectorySeparatorChar;
              }
              var fullPath = Path.GetFullPath(wwwPath);
              if (!fullPath.StartsWith(rootPath, StringComparison.Ordinal))
              {
                continue;
              }

              if (File.Exists(wwwPath))
              {
                var item = await bodyBuilder.LinkedResources.AddAsync(wwwPath);
                item.ContentId = contentId;
                // Every occurrence of this src in the whole body is replaced, and the caller's
                // EmailMessage is changed.
                emailMessage.Message = emailMessage.Message.Replace(match.Groups[1].Value, $"cid:{contentId}");
              }
            }
            catch
            {
            }
          }
        }

        bodyBuilder.HtmlBody = emailMessage.Message;

        //Try alternate view
        var textBodyMatches = new Regex("<body.*?>(.*?)</body>").Match(emailMessage.Message);
        if (textBodyMatches.Success)
        {
          bodyBuilder.TextBody = textBodyMatches.Groups[1].Value.StripHtml();
        }

        //Anexos bytes
        if (emailMessage.AttachmentsByte?.Any() == true)
        {
          foreach (var attachment in emailMessage.AttachmentsByte)
          {
            bodyBuilder.Attachments.Add(attachment.Title, attachment.FileContent);
          }
        }

        //Anexos stream
        if (emailMessage.AttachmentsStream?.Any() == true)
        {
          foreach (var attachment in emailMessage.AttachmentsStream)
          {
            await bodyBuilder.Attachments.AddAsync(attachment.Title, attachment.FileContent, attachment.ContentType);
          }
        }

        message.Body = bodyBuilder.ToMessageBody();

        await smtp.SendAsync(message);

        // Only a passed-in pending email is deleted on success; one created from SaveTry is never
        // saved when the first send works.
        if (dbContext is not null && existingPendingEmail is not null)
        {
          dbContext.Set<PendingEmail>().Remove(existingPendingEmail);
          await dbContext.SaveChangesAsync();
        }

        return true;
      }
      catch (Exception ex)
      {
        // A new pending email is added; an existing one is only saved, with the new try count and
        // exception.
        if (pendingEmailToSend is not null)
        {
          try
          {
            pendingEmailToSend.Exception = ex.ToString();
            //Handle persisted emails errors write to db
            if (dbContext is not null)
            {
              if (existingPendingEmail is null)
              {
                dbContext.Set<PendingEmail>().Add(pendingEmailToSend);
              }
              await dbContext.SaveChangesAsync();
            }
          }
          catch
          {
          }
        }

        try
        {
          //Handle error 
          var errorService = _httpContextAccessor?.HttpContext?.RequestServices.GetRequiredService<ErrorService>();
          if (errorService is not null)
          {
            await errorService.RegisterError(ex);
          }
        }
        catch
        {
        }

        return false;
      }
    }
  }
}
