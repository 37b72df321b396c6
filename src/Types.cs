using System;

namespace ObvaLix;

/// <summary>Where a file shared in a session stands.</summary>
public enum FileState { Offered, Sending, Sent, Saved, Refused, Failed }

/// <summary>One customer in the agents' shared address book, stored as JSON inside the sealed
/// book.</summary>
public class BookEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string Password { get; set; } = "";
    public string Customer { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Notes { get; set; } = "";
    public DateTime UpdatedUtc { get; set; }
    public bool Deleted { get; set; }
    public BookEntry Copy() => (BookEntry)MemberwiseClone();
}

/// <summary>What the host allows, and who it is: sent with Msg.Accept and again with Msg.Rights
/// whenever a right changes.</summary>
public class AcceptInfo
{
    public bool AllowControl { get; set; }
    public bool AllowFiles { get; set; }
    public bool AllowClipboard { get; set; }
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string ResumeToken { get; set; } = "";
    public bool Unattended { get; set; }
    public bool Assisted { get; set; }
}

/// <summary>The help request that a relayed session answers, and the agent who took it.</summary>
public class AssistInfo
{
    public string RequestId { get; set; } = "";
    public string AgentName { get; set; } = "";
}
