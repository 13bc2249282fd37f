/*
 * Holds SMTP connection, credential and sender settings, where the From address falls back to
 * Username when none is set.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BrideFen.Options
{
  public class EmailSenderOptions
  {
    private string _from;
    public bool LoadFromConfig { get; set; }
    public bool IsDevelopment { get; set; }
    public string? SenderName { get; set; }
    public string? ReplyTo { get; set; }
    public string? Host { get; set; }
    public bool SslOnConnect { get; set; } = true;
    public bool Ssl { get; set; }
    public int Port { get; set; }
    public string? Username { get; set; }
    /// <summary>
    /// Left out of Newtonsoft JSON output.
    /// </summary>
    [JsonIgnore]
    public string? Password { get; set; }
    public string? WwwRootPath { get; set; }
    public List<string>? AllowedDomains { get; set; }

    public string? From
    {
      get
      {
        // A null, empty or whitespace value counts as unset, so From " " with Username "a@b"
        // returns "a@b".
        if (!string.IsNullOrWhiteSpace(_from))
          return _from;
        return Username;
      }
      set
      {
        _from = value;
      }
    }
  }
}
