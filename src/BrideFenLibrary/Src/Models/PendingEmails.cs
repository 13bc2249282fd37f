using System.ComponentModel.DataAnnotations;
using BrideFen.Extensions;
using Newtonsoft.Json;

namespace BrideFen.Models;

public class PendingEmail
{
    /// <summary>
    /// The maximum times to resend
    /// </summary>
    public static readonly int MaxAttempts = 3;

    /// <summary>
    /// Email database id
    /// </summary>
    public int Id
    {
        get;
        set;
    }

    /// <summary>
    /// The last resend try date time
    /// </summary>
    public DateTimeOffset LastTry
    {
        get;
        set;
    }

    /// <summary>
    /// The creation time for the queued email
    /// </summary>
    public DateTimeOffset CreationTime { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Number of times to resend
    /// </summary>
    public int NumberOfTries
    {
        get;
        set;
    }

    /// <summary>
    /// The recipients
    /// </summary>
    [MaxLength(1000)]
    public List<string> To
    {
        get;
        set;
    }

    /// <summary>
    /// The subject
    /// </summary>
    [MaxLength(1000)]
    public string? Subject
    {
        get;
        set;
    }

    /// <summary>
    /// The message
    /// </summary>
    [MaxLength(int.MaxValue)]
    public string? Message
    {
        get;
        set;
    }

    /// <summary>
    /// The SMTP configuration used to send the email
    /// </summary>
    [MaxLength(int.MaxValue)]
    public string SmtpConfig
    {
        get;
        set;
    }

    /// <summary>
    /// The recipients
    /// </summary>
    public List<string>? Cc
    {
        get;
        set;
    }

    /// <summary>
    /// The recipients
    /// </summary>
    public List<string>? Bcc
    {
        get;
        set;
    }

    /// <summary>
    /// The reply-to address
    /// </summary>
    public string? ReplyTo
    {
        get;
        set;
    }

    /// <summary>
    /// If true, all files in the folder <see cref="EmailSenderConfig.WwwRootPath"/> are attached with a cid = <see cref="Path.GetFileNameWithoutExtension"/>
    /// </summary>
    public bool EmbeddedImages
    {
        get;
        set;
    }

    /// <summary>
    /// The attachments
    /// </summary>
    public List<string>? AttachmentsByte
    {
        get;
        set;
    }

    /// <summary>
    /// The attachments
    /// </summary>
    public List<string>? AttachmentsStream
    {
        get;
        set;
    }

    /// <summary>
    /// Exception if any
    /// </summary>
    [MaxLength(int.MaxValue)]
    public string? Exception
    {
        get;
        set;
    }

    /// <summary>
    /// The email message as a JSON
    /// </summary>
    [MaxLength(int.MaxValue)]
    public string MessageDtoJson
    {
        get;
        set;
    }

    /// <summary>
    /// Parameterless constructor for EF Core, which cannot supply the dto and SMTP config that the
    /// other constructor needs.
    /// </summary>
    public PendingEmail()
    {

    }

    /// <summary>
    /// Copies the dto into separate columns field by field, and also stores the whole dto as JSON.
    /// </summary>
    public PendingEmail(EmailMessage dto, string smtpConfig)
    {
        To = dto.To;
        Bcc = dto.Bcc;
        Cc = dto.Cc;
        ReplyTo = dto.ReplyTo;
        Subject = dto.Subject;
        Message = dto.Message;
        SmtpConfig = smtpConfig;
        EmbeddedImages = dto.EmbeddedImages;
        // Only attachment titles are kept. A null attachment list on the dto makes Select throw.
        AttachmentsByte = dto.AttachmentsByte.Select(a => a.Title).ToList();
        AttachmentsStream = dto.AttachmentsStream.Select(a => a.Title).ToList();
        // The full serialized dto is the only place here that can hold data beyond the separate
        // columns.
        MessageDtoJson = JsonConvert.SerializeObject(dto);
    }

    /// <summary>
    /// Gets a email message dto out of this class
    /// </summary>
    /// <returns></returns>
    public EmailMessage GetEmailMessage()
    {
        // Rebuilt from the stored columns only, so attachments and the SMTP config are not set on
        // the returned message.
        return new EmailMessage
        {
            To = To,
            Bcc = Bcc,
            Cc = Cc,
            ReplyTo = ReplyTo,
            Subject = Subject,
            Message = Message,
            EmbeddedImages = EmbeddedImages,
        };
    }
}
