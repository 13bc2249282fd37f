/*
 * Carries the data for one outgoing email: recipients, subject, body, optional sender and copy
 * addresses, resources embedded by content id, and attachments given either as byte arrays or as
 * streams with a MimeKit content type.
 */
using MimeKit;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;

namespace BrideFen.Models
{
  public class EmailMessage
  {
    public List<string> To { get; set; }

    public string Subject { get; set; }

    public string Message { get; set; }

    public string? SenderName { get; set; }
    public string? ReplyTo { get; set; }
    public List<string>? Cc { get; set; }
    public List<string>? Bcc { get; set; }

    public bool SaveTry { get; set; }

    public bool EmbeddedImages { get; set; } = true;

    /// <summary>
    /// These lists start empty, so callers can add items without a null check; To, Cc and Bcc get
    /// no such default.
    /// </summary>
    public List<EmbeddedResource> EmbeddedResources { get; set; } = new();

    public List<EmailAttachmentByte> AttachmentsByte { get; set; } = new();
    public List<EmailAttachmentStream> AttachmentsStream { get; set; } = new();

    public class EmbeddedResource
    {
      public string Cid { get; set; }
      public string FilePath { get; set; }
    }

    public class EmailAttachmentByte
    {
      public string Title { get; set; }
      /// <summary>
      /// Newtonsoft JSON leaves the content out, so a serialized attachment keeps only its title.
      /// </summary>
      [JsonIgnore]
      public byte[] FileContent { get; set; }
    }

    public class EmailAttachmentStream
    {
      public string Title { get; set; }
      /// <summary>
      /// Also skipped by Newtonsoft JSON, as with the byte attachments.
      /// </summary>
      [JsonIgnore]
      public Stream FileContent { get; set; }
      public ContentType ContentType { get; set; }
    }
  }
}
