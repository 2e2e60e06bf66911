namespace Harbor.Agent.Sdk;

/// <summary>The chosen option of one picked choice group ({choiceId, optionId, content}).</summary>
public sealed record ChosenOption(string ChoiceId, string OptionId, string Content);
