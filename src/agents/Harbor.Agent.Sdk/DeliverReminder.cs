using System;

namespace Harbor.Agent.Sdk;

/// <summary>The reminder anchor — timer-health scope: the backend's
/// liveness sweep found a REMINDER PENDING composition overdue, un-cancelled,
/// for a participant this agent serves. Acknowledge with enqueue_message.</summary>
public sealed record DeliverReminder(
    string ReminderId,
    string ContextId,
    string ParticipantId,
    string Payload,
    DateTimeOffset ScheduledAt,
    DateTimeOffset DueAt);
