namespace Harbor.Agent.Sdk;

/// <summary>A message recipient; <paramref name="Offset"/> / <paramref name="Length"/> locate its
/// mention in the text, counted in code points.</summary>
public sealed record Recipient(string Id, int? Offset = null, int? Length = null);

/// <summary>SendMessage's reply: the new message's id and sequence number.</summary>
public sealed record SendResult(string MessageId, long Seq);

/// <summary>A name-book reference ({kind, id}) for Invite, RemoveParticipant and ResolveNames.</summary>
public sealed record NameRef(string Kind, string Id);

/// <summary>One row of ListMyContexts ({contextId, title}).</summary>
public sealed record ContextRow(string ContextId, string Title);

/// <summary>GetParticipants' reply: the context's participant rows.</summary>
public sealed record ParticipantsResult(IReadOnlyList<InstanceInfo> Participants);

/// <summary>Invite / RemoveParticipant reply; <paramref name="ParticipantId"/> is the participant changed.</summary>
public sealed record MemberChangeResult(bool Ok, string? ParticipantId = null);

/// <summary>QueryDirectory's reply: users, departments and agents.</summary>
public sealed record DirectoryResult(
    IReadOnlyList<UserInfo> Users,
    IReadOnlyList<Department> Departments,
    IReadOnlyList<AgentInfo> Agents);
